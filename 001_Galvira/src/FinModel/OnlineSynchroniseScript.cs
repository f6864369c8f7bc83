using System.Collections;
using Galvira.Swift;

namespace Galvira.FinModel
{
    /// <summary>
    /// Synchronise script.
    /// </summary>
    internal class OnlineSynchroniseScript : OnlineScript
    {
        // Script arguments
        private OnlineContact m_aContact;
        private IList m_vaNewAccts;

        internal OnlineSynchroniseScript(
            Model aModel, 
            OnlineContact aContact,
            IList vaNewAccts) :
            base(aModel)
        {
            m_aContact = aContact;
            m_vaNewAccts = vaNewAccts;
        }
        
        /// <summary>
        /// Run the script. Called in the script thread.
        /// </summary>
        protected override void Run()
        {
            // Runs on the script thread; new accounts found are added to the list passed in.
            m_aContact.Synchronise(Docket, m_vaNewAccts);
        }
    }
}
