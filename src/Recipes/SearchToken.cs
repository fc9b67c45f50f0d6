/*
 * Immutable search token holding its text and whether it was marked strong or emphasis;
 * SearchParser never sets both flags together.
 */
namespace Recipes
{
	public class SearchToken
	{
		private readonly string m_Text;
		private readonly bool m_IsStrong;
		private readonly bool m_IsEmphasis;

		public string Text
		{
			get { return m_Text; }
		}

		public bool IsStrong
		{
			get { return m_IsStrong; }
		}

		public bool IsEmphasis
		{
			get { return m_IsEmphasis; }
		}

		public SearchToken(string text, bool isStrong, bool isEmphasis)
		{
			m_Text = text;
			m_IsStrong = isStrong;
			m_IsEmphasis = isEmphasis;
		}
	}
}
