/*
 * Immutable holder for one catalog row: title, description, action label, action icon and a locked
 * flag, all set once in the constructor. Title and description may be null, as in the empty,
 * fallback and help rows.
 */
namespace Recipes
{
	public class RowItem
	{
		private readonly string m_Title;
		private readonly string m_Description;
		private readonly string m_ActionLabel;
		private readonly string m_ActionIcon;
		private readonly bool m_IsLocked;

		public string Title
		{
			get { return m_Title; }
		}

		public string Description
		{
			get { return m_Description; }
		}

		public string ActionLabel
		{
			get { return m_ActionLabel; }
		}

		public string ActionIcon
		{
			get { return m_ActionIcon; }
		}

		public bool IsLocked
		{
			get { return m_IsLocked; }
		}

		public RowItem(string title, string description, string actionLabel, string actionIcon, bool isLocked = false)
		{
			m_Title = title;
			m_Description = description;
			m_ActionLabel = actionLabel;
			m_ActionIcon = actionIcon;
			m_IsLocked = isLocked;
		}
	}
}
