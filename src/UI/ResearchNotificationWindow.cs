/*
 * Remembers the research notification being shown and opens the research window on the research
 * its locker names, or with null when nothing has been shown. The nested Data type carries that
 * locker, has actor id 0, and routes to this window through windowName.
 */
using UnityEngine;

namespace UI {
public class ResearchNotificationWindow : BaseNotificationWindow 
{
	Data m_currentData;

	protected override void ShowSpecificData(NotificationData data)
	{
		m_currentData = (Data)data;
	}

	public void OpenResearchWindow()
	{
		Research research = null;
		
		if (m_currentData != null)
		{
			research = DrateLix.Utilities.DependencyResolver
				.Get<Research.Manager>().GetResearch(m_currentData.locker);
		}

		DrateLix.Utilities.DependencyResolver.Get<UIController>(true)
			.OpenResearchWindow(research);
	}

	[System.Serializable]
	public class Data : NotificationData
	{
		public string locker { get; }

		protected Data(Level level, Type type, string caption, string message, string locker)
			: base(level, type, caption, message, 0ul)
		{
			this.locker = locker;
		}

		public static Data Create(Level level, Type type, string caption, string message, string locker)
		{
			return new Data(level, type, caption, message, locker);
		}

		public override string windowName => "ResearchNotificationWindow";
	}
}
}
