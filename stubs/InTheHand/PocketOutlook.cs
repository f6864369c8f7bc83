// Stand-in for InTheHand.PocketOutlook (OutlookApplication, Task, ItemType), a third-party
// wrapper of the device's Pocket Outlook task list. The tasks are kept in an XML file,
// <ApplicationData>/PocketOutlook/Tasks.xml, so a task is really created, found by its Oid,
// completed and deleted. Only the members the project calls.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace InTheHand.PocketOutlook
{
	public enum ItemType
	{
		Task
	}

	public class OutlookApplication : IDisposable
	{
		internal static string StorePath
		{
			get
			{
				return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PocketOutlook"), "Tasks.xml");
			}
		}

		internal static XDocument Load()
		{
			return File.Exists(StorePath) ? XDocument.Load(StorePath) : new XDocument(new XElement("Tasks"));
		}

		internal static void Store(XDocument aDoc)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
			aDoc.Save(StorePath);
		}

		internal static XElement Find(XDocument aDoc, int nOid)
		{
			return aDoc.Root.Elements("Task").FirstOrDefault(e => (int)e.Attribute("Oid") == nOid);
		}

		/// <summary>
		/// A new task; it gets its Oid when saved.
		/// </summary>
		public Task CreateTask()
		{
			return new Task();
		}

		/// <summary>
		/// The task with that Oid, null if there is none.
		/// </summary>
		public object GetItemFromOid(int nOid, ItemType nType)
		{
			XElement aTask = Find(Load(), nOid);
			return (aTask != null) ? new Task(aTask) : null;
		}

		public void Dispose()
		{
		}
	}

	public class Task : IDisposable
	{
		public string Subject { get; set; }
		public string Body { get; set; }
		public string Categories { get; set; }
		public DateTime DueDate { get; set; }
		public DateTime ReminderTime { get; set; }
		public bool ReminderSet { get; set; }
		public bool Complete { get; set; }
		public int Oid { get; private set; }

		internal Task()
		{
		}

		internal Task(XElement aTask)
		{
			Oid = (int)aTask.Attribute("Oid");
			Subject = (string)aTask.Attribute("Subject");
			Body = (string)aTask.Attribute("Body");
			Categories = (string)aTask.Attribute("Categories");
			DueDate = (DateTime)aTask.Attribute("DueDate");
			ReminderTime = (DateTime)aTask.Attribute("ReminderTime");
			ReminderSet = (bool)aTask.Attribute("ReminderSet");
			Complete = (bool)aTask.Attribute("Complete");
		}

		public void Save()
		{
			XDocument aDoc = OutlookApplication.Load();
			if (Oid == 0)
			{
				Oid = aDoc.Root.Elements("Task").Select(e => (int)e.Attribute("Oid")).DefaultIfEmpty(0).Max() + 1;
			}
			XElement aOld = OutlookApplication.Find(aDoc, Oid);
			if (aOld != null)
			{
				aOld.Remove();
			}
			aDoc.Root.Add(new XElement("Task",
				new XAttribute("Oid", Oid),
				new XAttribute("Subject", Subject ?? ""),
				new XAttribute("Body", Body ?? ""),
				new XAttribute("Categories", Categories ?? ""),
				new XAttribute("DueDate", DueDate),
				new XAttribute("ReminderTime", ReminderTime),
				new XAttribute("ReminderSet", ReminderSet),
				new XAttribute("Complete", Complete)));
			OutlookApplication.Store(aDoc);
		}

		public void Delete()
		{
			XDocument aDoc = OutlookApplication.Load();
			XElement aTask = OutlookApplication.Find(aDoc, Oid);
			if (aTask != null)
			{
				aTask.Remove();
				OutlookApplication.Store(aDoc);
			}
		}

		public void Dispose()
		{
		}
	}
}
