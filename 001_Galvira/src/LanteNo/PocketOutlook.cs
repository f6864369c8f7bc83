/*
 * Mirrors payment reminders as tasks in Pocket Outlook through the InTheHand.PocketOutlook
 * library. Creating a task stores its Oid in the payment's OutlookOID; completing or deleting
 * finds the task again by that Oid. Each internal method opens its own OutlookApplication and
 * catches and traces exceptions rather than passing them to the caller.
 */
#region Using

using System;
using InTheHand.PocketOutlook;

using Galvira.FinModel;

#endregion

namespace Galvira.LanteNo
{
    internal class PocketOutlook
    {
        #region Internal Methods
        internal static void CreateOutlookRemider(AcctPaymt aPaymt, string sSubject)
        {
            try
            {
                using (OutlookApplication aOutlook = new OutlookApplication())
                {
                    using (InTheHand.PocketOutlook.Task aOutlookTask = aOutlook.CreateTask())
                    {
                        _FillOutlookTask(aPaymt, sSubject, aOutlookTask);
                        // The Oid is read after _FillOutlookTask has saved the task, and it is the
                        // only link the other methods use to find the task again.
                        aPaymt.OutlookOID = aOutlookTask.Oid;
                    }
                }
            }
            catch (Exception e)
            {
                FinApplication.TraceException(e, "CreateOutlookRemider");
            }
        }

        internal static void CompleteOutlookReminder(AcctPaymt aPaymt)
        {
            try
            {
                using (OutlookApplication aOutlook = new OutlookApplication())
                {
                    // Gets null when the lookup fails, for example when the stored Oid matches no
                    // task; then nothing is changed.
                    InTheHand.PocketOutlook.Task aOutlookTask = _FindOutlookTask(aOutlook, aPaymt);
                    if (aOutlookTask != null)
                    {
                        _CompleteOutlookTask(aOutlookTask);

                        aOutlookTask.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                FinApplication.TraceException(e, "CompleteOutlookReminder");
            }
        }

        internal static void DeleteOutlookReminder(AcctPaymt aPaymt)
        {
            try
            {
                using (OutlookApplication aOutlook = new OutlookApplication())
                {
                    InTheHand.PocketOutlook.Task aOutlookTask = _FindOutlookTask(aOutlook, aPaymt);
                    if (aOutlookTask != null)
                    {
                        aOutlookTask.Delete();

                        aOutlookTask.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                FinApplication.TraceException(e, "DeleteOutlookReminder");
            }

            // Outside the try block, so OutlookOID is reset to 0 even when the lookup or the
            // delete threw.
            aPaymt.OutlookOID = 0;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Any exception from GetItemFromOid or from the cast to Task is turned into a null result.
        /// </summary>
        private static InTheHand.PocketOutlook.Task _FindOutlookTask(OutlookApplication aOutlook, AcctPaymt aPaymt)
        {
            try
            {
                return (InTheHand.PocketOutlook.Task)aOutlook.GetItemFromOid(aPaymt.OutlookOID, ItemType.Task);
            }
            catch
            {
                return null;
            }
        }

        private static void _FillOutlookTask(AcctPaymt aPaymt, string sSubject, InTheHand.PocketOutlook.Task aOutlookTask)
        {
            string sBody = "";

            string[] vsPaymtPurpose = aPaymt.Remitt.PaymtPurpose;
            if (vsPaymtPurpose != null)
            {
                // Purpose lines become separate body lines; for example {"Rent", "Flat 3"} gives
                // "Rent\r\nFlat 3". With no purpose array the body stays empty.
                sBody = String.Join("\r\n", vsPaymtPurpose);
            }

            aOutlookTask.Subject = sSubject;
            aOutlookTask.Body = sBody;
            aOutlookTask.Categories = FinApplication.Caption;

            // We don't want Outlook to remind us at a inconvenient time of day, therefore
            // 1) We remind ourselves 3 days early at 9am in the morning,
            // 2) in case that has passed already, we forget all about it.
            DateTime dtDueTime = aPaymt.Date;

            aOutlookTask.DueDate = dtDueTime;

            // A due date of the 10th at 00:00 gives a reminder on the 7th at 09:00. If that moment
            // has already passed, ReminderSet is never touched and the task is saved without a
            // reminder.
            DateTime dtReminderTime = dtDueTime.AddDays(-3).AddHours(9);
            if (dtReminderTime > DateTime.Now)
            {
                aOutlookTask.ReminderTime = dtReminderTime;
                aOutlookTask.ReminderSet = true;
            }

            aOutlookTask.Save();
        }

        private static void _CompleteOutlookTask(InTheHand.PocketOutlook.Task aOutlookTask)
        {
            // Marking complete takes effect only through the Save that follows.
            aOutlookTask.Complete = true;
            aOutlookTask.Save();
        }

        #endregion
    }
}
