using System;
using System.Threading;
using Galvira.Swift;
using Galvira.Sms;
using Galvira.Sms;
using Galvira.LanteNo;
using Galvira.FinTS;
using Galvira.Gosub;
using Galvira.Qif;

namespace Galvira.FinModel
{
    /// <summary>
    /// Base class for scripts.
    /// </summary>
    internal abstract class OnlineScript
    {
        private Model m_aModel;
        private IOnlineDocket m_aDocket;

        internal OnlineScript(Model aModel)
        {
            m_aModel = aModel;
        }
        
        /// <summary>
        /// Run the script in a dedicated thread.
        /// </summary>
        internal void RunScript(IOnlineDocket aDocket)
        {
            // The docket must be set before the thread starts, because Run and the finally block
            // both read it.
            m_aDocket = aDocket;

            Thread aScriptThread = new Thread(new ThreadStart(_ScriptThread));
            aScriptThread.Start();
        }

        /// <summary>
        /// Run the script. Called in the script thread.
        /// </summary>
        protected abstract void Run();

        /// <summary>
        /// The model.
        /// </summary>
        internal Model Model
        {
            get
            {
                return m_aModel;
            }
        }
        
        /// <summary>
        /// Step list that must implement IOnlineDocket.
        /// </summary>
        internal IOnlineDocket Docket
        {
            get
            {
                return m_aDocket;
            }
        }
        
        /// <summary>
        /// Finish is in finally so the docket always closes even when Run throws; the exception is
        /// only traced, never passed to the caller.
        /// </summary>
        private void _ScriptThread()
        {
            try
            {
                Run();
            }
            catch (Exception aException)
            {
                FinApplication.TraceException(aException, "_ScriptThread");
            }
            finally
            {
                m_aDocket.Finish();
            }
        }
    }
}
