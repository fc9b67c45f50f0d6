/*
 * Base for classes that work with a table of T. It keeps the table name and T's type, and reads
 * column metadata through a static cache. Because the cache is a static field of a generic class,
 * each T gets its own cache.
 */
namespace Recipes {
	public abstract class ItemGrouping<T> where T : ModelBase {
		protected static ColumnMapCache schemaLoader = new ColumnMapCache();
		
		protected string tableName;

		protected System.Type entityType;
		
		protected System.Collections.Generic.List<ColumnInfo> LoadSchema() {
			return ItemGrouping<T>.schemaLoader.GetColumns(entityType);
		}
		
		protected Database Database {
			get {
				return Database.Instance;
			}
		}
		
		public ItemGrouping(string tableName) {
			this.tableName = tableName;
			entityType = typeof(T);
		}
	}
}
