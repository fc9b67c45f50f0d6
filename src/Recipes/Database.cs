/*
 * Exposes a lazily created single database object that hands out pooled SQLite connections and
 * runs Dapper queries through them. Creating the instance configures Dapper globally, makes sure
 * the folder exists, reads the stored version and runs every migration step above that version,
 * each in its own transaction. RunInTransaction stores its connection and transaction in
 * thread-static fields. While they are set, every query method on that thread reuses them instead
 * of taking a pooled connection. ResetInstance drops the current instance, so the next access to
 * Instance builds a fresh one and repeats the migration checks.
 */
using System;

namespace Recipes {
	public class Database {
		private static System.Lazy<Database> CreateLazy() {
			return new System.Lazy<Database>(() => new Database());
		}
		
		/// <summary>
		/// Only closes pooled connections if an instance was actually built. Replacing the Lazy
		/// afterwards means the next Instance access reruns the constructor.
		/// </summary>
		internal static void ResetInstance() {
			if (Database.instance.IsValueCreated) {
				Database.instance.Value.CloseConnections();
			}
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			Database.instance = Database.CreateLazy();
		}
		
		/// <summary>
		/// Drains the stack completely. A connection that fails to close is logged and skipped, so
		/// one failure does not stop the rest from closing.
		/// </summary>
		private void CloseConnections() {
			Microsoft.Data.Sqlite.SqliteConnection connection = null;
			while (connectionPool.TryPop(out connection)) {
				try {
					connection.Close();
					connection.Dispose();
					continue;
				} catch (Exception ex) {
					TraceLog.LogError(ResourceStrings.Lookup(28302) + ex);
					continue;
				}
			}
		}
		
		public string DatabasePath {
			get { return System.IO.Path.Combine(AppPaths.LogDirectory, ResourceStrings.Lookup(25889)); }
		}

		private System.Collections.Concurrent.ConcurrentStack<Microsoft.Data.Sqlite.SqliteConnection> connectionPool = new System.Collections.Concurrent.ConcurrentStack<Microsoft.Data.Sqlite.SqliteConnection>();

		/// <summary>
		/// Dapper interprets this as seconds, so each command may run for up to five minutes.
		/// </summary>
		private int commandTimeout = 300;

		private Database() {
			// Sets process-wide Dapper state, so it affects every Dapper call in the program, not
			// only this class.
			Dapper.SqlMapper.TypeMapProvider = delegate(Type type) {
				return new ColumnTypeMap(type);
			};
			Dapper.SqlMapper.Settings.CommandTimeout = commandTimeout;
	
			if (!System.IO.File.Exists(DatabasePath) && !System.IO.Directory.Exists(AppPaths.LogDirectory)) {
				System.IO.Directory.CreateDirectory(AppPaths.LogDirectory);
			}
			QueryScalar<string>(ResourceStrings.Lookup(26085));
			Execute(ResourceStrings.Lookup(25984));
			// Steps run in ascending order, and each one only when the stored version is below its
			// number. For example, a stored version of 2 runs steps 3 through 6. Each step commits
			// separately, so a failure in a later step leaves the earlier ones committed.
			int version = GetVersion();	
		
			if (version < 1) {
				RunInTransaction(ApplyMigration1);
			}
			if (version < 2) {
				RunInTransaction(ApplyMigration2);
			}
			if (version < 3) {
				RunInTransaction(ApplyMigration3);
			}
			if (version < 4) {
				RunInTransaction(ApplyMigration4);
			}
			if (version < 5) {
				RunInTransaction(ApplyMigration5);
			}
			if (version < 6) {
				RunInTransaction(ApplyMigration6);
			}
		}
		
		private int GetVersion() {
			string databaseVersionSql = ResourceStrings.Lookup(25671);
			string databaseVersion = QueryScalar<string>(databaseVersionSql, null);
			// A null from the first lookup is treated as version 0, so every migration step runs.
			if (databaseVersion == null) {
				return 0;
			}
			return QueryScalar<int>(ResourceStrings.Lookup(25649), null);
		}
		
		/// <summary>
		/// Per-thread ambient connection, set only while RunInTransaction is running an action on
		/// this thread.
		/// </summary>
		[ThreadStatic]
		static Microsoft.Data.Sqlite.SqliteConnection currentConnection;
		
		[ThreadStatic]
		static Microsoft.Data.Sqlite.SqliteTransaction currentTransaction;
		
		/// <summary>
		/// Reuses the most recently returned connection when one is available. Otherwise it opens a
		/// new one, so the pool grows with the number of connections in use at the same time.
		/// </summary>
		private Microsoft.Data.Sqlite.SqliteConnection OpenConnection() {
			Microsoft.Data.Sqlite.SqliteConnection connection = null;
			if (connectionPool.TryPop(out connection)) {
				return connection;
			} else {
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(25764), null)) {
					Microsoft.Data.Sqlite.SqliteConnection sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection(ResourceStrings.Lookup(28977) + DatabasePath);
					sqliteConnection.Open();
					return sqliteConnection;
				}
			}
		}
		
		/// <summary>
		/// Nested calls just run the action inside the outer transaction and commit nothing
		/// themselves. Commit happens only when the action returns normally. If it throws,
		/// disposing the uncommitted transaction rolls it back. The ambient fields are cleared and
		/// the connection goes back to the pool in both cases.
		/// </summary>
		public void RunInTransaction(System.Action action) {
			if (Database.currentConnection != null) {
				action();
				return;
			}
			Microsoft.Data.Sqlite.SqliteConnection connection = this.OpenConnection();
			try {				
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(29134), null)) {
					using (Microsoft.Data.Sqlite.SqliteTransaction transaction = connection.BeginTransaction()) {
						Database.currentConnection = connection;
						Database.currentTransaction = transaction;
						try {
							action();
							transaction.Commit();
							return;
						} finally {
							Database.currentConnection = null;
							Database.currentTransaction = null;
						}
					}
				}
			} finally {
				connectionPool.Push(connection);
			}
		}
		
		/// <summary>
		/// Inside a transaction, every call shares the ambient connection and transaction, so its
		/// work joins that transaction.
		/// </summary>
		private Microsoft.Data.Sqlite.SqliteConnection AcquireConnection(out Microsoft.Data.Sqlite.SqliteTransaction transaction) {
			if (Database.currentConnection != null) {
				transaction = Database.currentTransaction;
				return Database.currentConnection;
			}
			transaction = null;
			return OpenConnection();
		}
		
		/// <summary>
		/// The ambient connection is skipped here because RunInTransaction returns it to the pool
		/// itself when it finishes.
		/// </summary>
		private void ReleaseConnection(Microsoft.Data.Sqlite.SqliteConnection connection) {
			if (connection != Database.currentConnection) {
				connectionPool.Push(connection);
			}
		}
		
		public T QueryScalar<T>(string sql, object parameters = null) {
			Microsoft.Data.Sqlite.SqliteTransaction transaction = null;
			Microsoft.Data.Sqlite.SqliteConnection connection;
			connection = AcquireConnection(out transaction);
			try {
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(29167), sql)) {
					return Dapper.SqlMapper.ExecuteScalar<T>(connection, sql, parameters, transaction, null, null);
				}
			} finally {
				ReleaseConnection(connection);
			}
		}
		
		public System.Collections.Generic.IEnumerable<T> QueryMany<T>(string sql, object parameters = null) {
			Microsoft.Data.Sqlite.SqliteTransaction transaction = null;
			Microsoft.Data.Sqlite.SqliteConnection connection;
			connection = AcquireConnection(out transaction);
			try {
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(29071), sql)) {
					// Passing buffered true makes Dapper read all rows before returning. That
					// matters because the connection goes back to the pool in the finally block
					// right after this.
					return Dapper.SqlMapper.Query<T>(connection, sql, parameters, transaction, true, null, null);
				}
			} finally {
				ReleaseConnection(connection);
			}
		}
		
		public T QuerySingle<T>(string sql, object parameters = null) {
			Microsoft.Data.Sqlite.SqliteTransaction transaction = null;
			Microsoft.Data.Sqlite.SqliteConnection connection;
			connection = AcquireConnection(out transaction);
			try {
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(28783), sql)) {
					// Returns the default of T when there are no rows, and throws when more than
					// one row comes back.
					return Dapper.SqlMapper.QuerySingleOrDefault<T>(connection, sql, parameters, transaction, null, null);
				}
			} finally {
				ReleaseConnection(connection);
			}
		}
		
		public T QueryFirst<T>(string sql, object parameters = null) {
			Microsoft.Data.Sqlite.SqliteTransaction transaction = null;
			Microsoft.Data.Sqlite.SqliteConnection connection;
			connection = AcquireConnection(out transaction);
			try {
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(100197), sql)) {
					// Returns the default of T when there are no rows, and ignores any rows after
					// the first.
					return Dapper.SqlMapper.QueryFirstOrDefault<T>(connection, sql, parameters, transaction, null, null);
				}
			} finally {
				ReleaseConnection(connection);
			}
		}
		
		public int Execute(string sql, object parameters = null) {
			Microsoft.Data.Sqlite.SqliteTransaction transaction = null;
			Microsoft.Data.Sqlite.SqliteConnection connection;
			connection = AcquireConnection(out transaction);
			try {
				using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(100116), sql)) {
					// Returns the number of rows Dapper reports as affected.
					return Dapper.SqlMapper.Execute(connection, sql, parameters, transaction, null, null);
				}
			} finally {
				ReleaseConnection(connection);
			}
		}
		
		/// <summary>
		/// Creating the Lazy does not build the database; that happens on the first read of
		/// Instance.
		/// </summary>
		private static System.Lazy<Database> instance = CreateLazy();
		
		private void ApplyMigration1() {
			FirstFieldRegistrar.RegisterFields(this);
		}
		
		private void ApplyMigration2() {
			Registrar.RegisterAll(this);
		}
		
		private void ApplyMigration3() {
			SecondFieldRegistrar.RegisterFields(this);
		}
		
		private void ApplyMigration4() {
			ThirdFieldRegistrar.RegisterFields(this);
		}
		
		private void ApplyMigration5() {
			FourthFieldRegistrar.RegisterFields(this);
		}
		
		private void ApplyMigration6() {
			FifthFieldRegistrar.RegisterFields(this);
		}
		
		public static Database Instance {
			get {
				return instance.Value;
			}
		}
	}
}
