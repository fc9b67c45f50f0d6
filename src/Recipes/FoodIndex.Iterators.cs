/*
 * Streams FoodAlias rows from SQLite lazily through two classes, each serving as both the sequence
 * and its cursor. GetEnumerator hands back the object itself the first time on its creating thread
 * and a fresh instance otherwise, copying the connection and names into whichever it returns. The
 * first MoveNext builds and runs a command, and each later call reads one row. The reader and
 * command are released when rows run out, when an exception escapes, or on Dispose.
 * AliasRowEnumerable queries a whole set of names; SetQueryIterator handles exactly one name plus
 * a derived variant.
 */
using System.Collections;
using Microsoft.Data.Sqlite;
namespace Recipes;
public sealed partial class FoodIndex : IFoodLinker
{
    private sealed partial class AliasRowEnumerable : IEnumerable<FoodAlias>, IEnumerator<FoodAlias>
    {
        void IDisposable.Dispose()
        {
            // State values as this code uses them: -3 means only the command is open, -4 means the
            // reader is open between rows, and 1 means a row was just returned with the reader
            // still open. In any other state there is nothing to release.
            var state = State;
            if (state == -4 || state == -3 || state == 1)
            {
                // The finally makes sure the command is disposed even if disposing the reader
                // throws.
                try
                {
                    if (state == -4 || state == 1)
                        DisposeReader();
                }
                finally
                {
                    DisposeCommand();
                }
            }
            Command = null;
            Reader = null;
            // -2 marks the object as unstarted, so GetEnumerator may reuse it on the creating
            // thread.
            State = -2;
        }
        bool IEnumerator.MoveNext()
        {
            var completed = false;
            try
            {
                switch (State)
                {
                    // First call: State is advanced right after each resource is created, so a
                    // throw at any point lets Dispose release exactly what exists.
                    case 0:
                        var owner = Owner;
                        State = -1;
                        Command = Connection.CreateCommand();
                        State = -3;
                        Command.CommandText = ResourceStrings.Lookup(59639);
                        // Names are sorted ordinally before the cached QuoteStart delegate runs
                        // and the results are joined into one parameter value, so the same set
                        // always yields the same string whatever its enumeration order.
                        Command.Parameters.AddWithValue(ResourceStrings.Lookup(58668),
                            string.Join(ResourceStrings.Lookup(58663),
                                Names.Order(StringComparer.Ordinal)
                                    .Select(DelegateCache2.TextNormalizer ??=
                                        new Func<string, string>(DelegateCache2.Instance.QuoteStart))));
                        Command.Parameters.AddWithValue(ResourceStrings.Lookup(58656), owner.maxResults);
                        Reader = Command.ExecuteReader();
                        State = -4;
                        RowIndex = 0;
                        break;
                    // Resuming after a returned row: State drops back to -4 so that a throw inside
                    // Read still disposes the reader.
                    case 1:
                        State = -4;
                        break;
                    default:
                        completed = true;
                        return false;
                }
                // RowIndex counts from 0 across calls and is handed to ReadFoodRecord, so the
                // third row read gets index 2.
                if (Reader.Read())
                {
                    Current = ReadFoodRecord(Reader, RowIndex++);
                    State = 1;
                    completed = true;
                    return true;
                }
                // Rows exhausted: both are released now rather than at Dispose. DisposeCommand
                // leaves State at -1, so any later MoveNext hits default and returns false.
                DisposeReader();
                DisposeCommand();
                completed = true;
                return false;
            }
            finally
            {
                // completed stays false only when an exception is escaping, so the command and
                // reader are freed before it propagates.
                if (!completed)
                    ((IDisposable)this).Dispose();
            }
        }
        private void DisposeCommand()
        {
            // The state is set before disposing, so a later Dispose sees -1 and does not touch the
            // command again.
            State = -1;
            Command?.Dispose();
        }
        private void DisposeReader()
        {
            State = -3;
            Reader?.Dispose();
        }
        FoodAlias IEnumerator<FoodAlias>.Current => Current;
        /// <summary>
        /// Restarting is not supported; a new GetEnumerator call starts a new run of the query.
        /// </summary>
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
        object IEnumerator.Current => Current;
        IEnumerator<FoodAlias> IEnumerable<FoodAlias>.GetEnumerator()
        {
            AliasRowEnumerable enumerator;
            // Reuse happens only when this object is unstarted and the caller is on its creating
            // thread. Any other caller, such as a second foreach, gets a new instance starting at
            // 0, so the two never share a reader.
            if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
            {
                State = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new AliasRowEnumerable(0);
                enumerator.Owner = Owner;
            }
            // Connection2 and NameList are copied into the enumerator on every call, so each
            // enumeration starts from the values the enumerable holds.
            enumerator.Connection = Connection2;
            enumerator.Names = NameList;
            return enumerator;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<FoodAlias>)this).GetEnumerator();
        }
    }
    /// <summary>
    /// Follows the same cursor protocol as AliasRowEnumerable, but for a single name. The public
    /// Names and Connection are inputs set by the creator, and GetEnumerator copies them into the
    /// private names and connection.
    /// </summary>
    private sealed class SetQueryIterator : IEnumerable<FoodAlias>, IEnumerator<FoodAlias>
    {
        private int state;
        private FoodAlias current;
        private int threadId;
        private IReadOnlySet<string> names;
        public IReadOnlySet<string> Names;
        private SqliteConnection connection;
        public SqliteConnection Connection;
        public FoodIndex Owner;
        private SqliteCommand? command;
        private SqliteDataReader? reader;
        public SetQueryIterator(int state)
        {
            this.state = state;
            // Kept so that GetEnumerator can tell whether it is called on the creating thread.
            threadId = Environment.CurrentManagedThreadId;
        }
        void IDisposable.Dispose()
        {
            var currentState = state;
            if (currentState == -4 || currentState == -3 || currentState == 1)
            {
                try
                {
                    if (currentState == -4 || currentState == 1)
                        DisposeReader();
                }
                finally
                {
                    DisposeCommand();
                }
            }
            command = null;
            reader = null;
            state = -2;
        }
        bool IEnumerator.MoveNext()
        {
            var completed = false;
            try
            {
                switch (state)
                {
                    case 0:
                        var owner = Owner;
                        state = -1;
                        // Any count other than one, including an empty set, yields no rows and
                        // runs no query.
                        if (names.Count != 1)
                        {
                            completed = true;
                            return false;
                        }
                        var name = names.Single();
                        // The candidates are the name and the name with a fixed suffix appended.
                        // Distinct drops the second if the two compare equal ordinally, so one or
                        // two parameters are bound.
                        var candidates = new[] { name, name + ResourceStrings.Lookup(37866) }
                            .Distinct(StringComparer.Ordinal)
                            .ToArray();
                        command = connection.CreateCommand();
                        state = -3;
                        // Each placeholder is built from a candidate and its position, the same
                        // positions that number the parameters bound below.
                        var placeholders = candidates.Select(DelegateCache2.TextPaddingSelector ??=
                            new Func<string, int, string>(DelegateCache2.Instance.FormatRangeText));
                        command.CommandText = ResourceStrings.Lookup(37532) +
                                              string.Join(ResourceStrings.Lookup(36957), placeholders) +
                                              ResourceStrings.Lookup(44395);
                        for (var i = 0; i < candidates.Length; i++)
                        {
                            command.Parameters.AddWithValue($"{ResourceStrings.Lookup(42746)}{i}", candidates[i]);
                        }
                        // The owner's full-text flag is bound as the integer 1 or 0, next to the
                        // owner's maxResults.
                        command.Parameters.AddWithValue(ResourceStrings.Lookup(42653), owner.hasFullText ? 1 : 0);
                        command.Parameters.AddWithValue(ResourceStrings.Lookup(42260), owner.maxResults);
                        reader = command.ExecuteReader();
                        state = -4;
                        break;
                    case 1:
                        state = -4;
                        break;
                    default:
                        completed = true;
                        return false;
                }
                if (reader!.Read())
                {
                    // Unlike AliasRowEnumerable, no row index is passed here.
                    current = ReadFoodRecord(reader, null);
                    state = 1;
                    completed = true;
                    return true;
                }
                DisposeReader();
                DisposeCommand();
                completed = true;
                return false;
            }
            finally
            {
                if (!completed)
                    ((IDisposable)this).Dispose();
            }
        }
        private void DisposeCommand()
        {
            state = -1;
            command?.Dispose();
        }
        private void DisposeReader()
        {
            state = -3;
            reader?.Dispose();
        }
        FoodAlias IEnumerator<FoodAlias>.Current => current;
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
        object IEnumerator.Current => current;
        IEnumerator<FoodAlias> IEnumerable<FoodAlias>.GetEnumerator()
        {
            SetQueryIterator iterator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                iterator = this;
            }
            else
            {
                iterator = new SetQueryIterator(0);
                iterator.Owner = Owner;
            }
            iterator.connection = Connection;
            iterator.names = Names;
            return iterator;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<FoodAlias>)this).GetEnumerator();
        }
    }
    private static class DelegateCache
    {
        public static Func<string, string>? NormalizeSelector;
        public static Func<string, string>? KeySelector;
        public static Func<IGrouping<string, MatchOptions>, MatchOptions>? GroupFirstSelector;
        public static Func<string, IEnumerable<string>>? SplitSelector;
        public static Func<string, string>? TrimSelector;
        public static Func<char, bool>? IsSeparatorPredicate;
    }
}
