/*
 * Lets rows be read by column name instead of ordinal, and turns a database NULL into a default
 * value instead of reading it.
 */
namespace Recipes {
	public class ColumnReader {
		private Microsoft.Data.Sqlite.SqliteDataReader reader;
		
		private System.Collections.Generic.Dictionary<string, int> columnIndexes = new System.Collections.Generic.Dictionary<string, int>();

		/// <summary>
		/// Builds the name-to-ordinal map once from the reader's columns. If two columns share a
		/// name, the later ordinal wins.
		/// </summary>
		public ColumnReader(Microsoft.Data.Sqlite.SqliteDataReader reader) {
			this.reader = reader;
			for (int index = 0; index < reader.FieldCount; index++) {
				string name = reader.GetName(index);
				columnIndexes[name] = index;
			}
		}
		
		public T GetValue<T>(string column) {
			// An unknown column name throws KeyNotFoundException from the dictionary lookup.
			int index = columnIndexes[column];
			if (reader.IsDBNull(index)) {
				return default(T);
			} else {
				return reader.GetFieldValue<T>(index);
			}
		}
		
		public T GetValue<T>(string column, T defaultValue) {
			int index = columnIndexes[column];
			if (reader.IsDBNull(index)) {
				return defaultValue;
			} else {
				return reader.GetFieldValue<T>(index);
			}
		}
	}
}
