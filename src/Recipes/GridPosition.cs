/*
 * Locates an entry as a section (group) and a row within it. Offset returns a new position and
 * leaves this one unchanged, so (2,5).Offset(0,-1) gives (2,4).
 */
namespace Recipes {
	public class GridPosition {
		private int row;

		private int section;
		
		public int Row {
			set { row = value; }
			get { return row; }
		}

		public int Section {
			get {
				return section;
			}
			set {
				section = value;
			}
		}
		
		public GridPosition(int section, int row) {
			Section = section;
			Row = row;
		}
		
		public GridPosition Offset(int sectionOffset = 0, int rowOffset = 0) {
			return new GridPosition(Section + sectionOffset, Row + rowOffset);
		}
	}
}
