/*
 * Checks how an attribute-driven command executor turns a method call into a SqlCommand. Each
 * PersonQueries method passes MethodBase.GetCurrentMethod() and its own arguments to an Execute
 * method of the base class. That method reads the SqlCommand attribute for the text and builds one
 * parameter per argument, named after the method parameter unless SqlParam overrides it. It then
 * hands the finished command to the ISqlHelper. RecordingHelper implements that interface by
 * recording the last command and answering from fields the test fills in. Each test then checks
 * what was recorded or returned, or the exception for a method or argument list the executor
 * refuses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Common.Data.Sql;
using Xunit;

namespace Common.Tests
{
    public class SqlCommandExecutorTests
    {
        // Runs no SQL: records the command it is given and answers with what the test set.
        private class RecordingHelper : ISqlHelper
        {
            /// <summary>
            /// Record overwrites these fields on each execute call, so a test reads them straight
            /// after the call it is checking.
            /// </summary>
            public string mText;
            public CommandType mType;
            public Dictionary<string, object> mParams;
            /// <summary>
            /// The value is cast straight to the requested type, so it must be boxed as that exact
            /// type. A boxed int 2 suits ExecuteScalar&lt;int&gt;.
            /// </summary>
            public object mScalar;
            /// <summary>
            /// DataTableReader presents these tables as successive result sets. This lets a test
            /// choose how many result sets a read returns and how many rows each one has.
            /// </summary>
            public DataTable[] mTables;

            private void Record(SqlCommand pCommand)
            {
                mText = pCommand.CommandText;
                mType = pCommand.CommandType;
                // Parameter names map to their values so a test can compare the whole set at once.
                // A duplicate parameter name would make ToDictionary throw.
                mParams = pCommand.Parameters.Cast<SqlParameter>().ToDictionary(p => p.ParameterName, p => p.Value);
            }

            public SqlCommand CreateCommand() { return new SqlCommand(); }
            public T ExecuteAsScalar<T>(SqlCommand pCommand) { Record(pCommand); return (T)mScalar; }
            public int ExecuteAsNonQuery(SqlCommand pCommand) { Record(pCommand); return 1; }
            public DbDataReader ExecuteAsDataReader(SqlCommand pCommand) { Record(pCommand); return new DataTableReader(mTables); }

            /// <summary>
            /// Only CreateCommand and the three execute members above do anything. A test path that
            /// reaches any member below gets NotSupportedException.
            /// </summary>
            public SqlConnection CreateConnection() => throw new NotSupportedException();
            public string GetPublicConnectionString() => throw new NotSupportedException();
            public int ExecuteAsDataTable(SqlCommand pCommand, DataTable pDataTable, int? pMaxRows) => throw new NotSupportedException();
            public T ExecuteAsCustomDataTable<T>(SqlCommand pCommand) where T : DataTable, new() => throw new NotSupportedException();
            public T ExecuteAsCustomDataTable<T>(SqlCommand pCommand, int pMaxRows) where T : DataTable, new() => throw new NotSupportedException();
            public int ExecuteAsCustomObject<T>(SqlCommand pCommand, ICollection<T> pCustomObjects) => throw new NotSupportedException();
            public T ExecuteAsScalarFunction<T>(SqlCommand pCommand, SqlDbType pReturnParmType) => throw new NotSupportedException();
            public int ExecuteAsDataTable(SqlCommand pCommand, DataTable pDataTable) => throw new NotSupportedException();
            public DataTable ExecuteAsDataTable(SqlCommand pCommand, int pMaxRows) => throw new NotSupportedException();
            public DataTable ExecuteAsDataTable(SqlCommand pCommand) => throw new NotSupportedException();
        }

        public class ContainsFactory : IParamFactory
        {
            public SqlParameter Make(IParamTemplateInfo pTemplate, object pValue)
            {
                return new SqlParameter(pTemplate.RealParamTemplate.ParameterName, "%" + pValue + "%");
            }
        }

        private class PersonQueries : SqlCommandExecutor
        {
            public PersonQueries(ISqlHelper pHelper) : base(pHelper) { }

            [SqlCommand("select count(*) from Person where Name = @name and Age > @years", IsStoredProcedure = false)]
            public int CountOlder(string name, [SqlParam(ParameterName = "@years")] int age, [SqlParam(Ignore = true)] string note)
            { return ExecuteScalar<int>(MethodBase.GetCurrentMethod(), name, age, note); }

            [SqlCommand("select Name from Person where Name like @part", IsStoredProcedure = false)]
            public IEnumerable<string> Names([SqlParam(ParamFactory = typeof(ContainsFactory))] string part)
            { return ExecuteObjectReader(MethodBase.GetCurrentMethod(), r => r.GetString(0), part); }

            /// <summary>
            /// The test expects at most one row across all result sets. No rows gives null, and a
            /// second row throws InvalidOperationException.
            /// </summary>
            [SqlCommand("select Name from Person where Id = @id", IsStoredProcedure = false)]
            public string Name(int id)
            { return ExecuteObjectRead(MethodBase.GetCurrentMethod(), r => r.GetString(0), id); }

            /// <summary>
            /// count must be assigned before it can be passed on, because C# requires an out
            /// parameter to be set before it is read. The test expects the executor to refuse this
            /// out parameter.
            /// </summary>
            [SqlCommand("delete from Person where Id = @id", IsStoredProcedure = false)]
            public void Delete(int id, out int count)
            { count = 0; ExecuteNonQuery(MethodBase.GetCurrentMethod(), id, count); }

            /// <summary>
            /// With this factory on its only parameter, the test expects the call to throw
            /// InvalidOperationException.
            /// </summary>
            [SqlCommand("delete from Person where Id = @id", IsStoredProcedure = false)]
            public void DeleteWithNullFactory([SqlParam(ParamFactory = typeof(NullParamFactory))] int id)
            { ExecuteNonQuery(MethodBase.GetCurrentMethod(), id); }
        }

        /// <summary>
        /// Builds one string column called Name with a row per argument. Table() with no arguments
        /// gives an empty result set.
        /// </summary>
        private static DataTable Table(params string[] pNames)
        {
            var lTable = new DataTable();
            lTable.Columns.Add("Name", typeof(string));
            foreach (string lName in pNames) { lTable.Rows.Add(lName); }
            return lTable;
        }

        [Fact]
        public void TextCommandCarriesTheMethodArgumentsAsNamedParameters()
        {
            var lHelper = new RecordingHelper { mScalar = 2 };
            var lQueries = new PersonQueries(lHelper);

            // The mScalar value 2 comes back as the count, and the note argument is never sent.
            Assert.Equal(2, lQueries.CountOlder("ann", 30, "not sent"));
            Assert.Equal("select count(*) from Person where Name = @name and Age > @years", lHelper.mText);
            Assert.Equal(CommandType.Text, lHelper.mType);
            Assert.Equal(new Dictionary<string, object> { { "@name", "ann" }, { "@years", 30 } }, lHelper.mParams);

            // A null argument is sent as DBNull.Value, which is how SqlParameter carries a
            // database NULL.
            lQueries.CountOlder(null, 40, null);
            Assert.Equal(new Dictionary<string, object> { { "@name", DBNull.Value }, { "@years", 40 } }, lHelper.mParams);
        }

        [Fact]
        public void ObjectReaderYieldsTheRowsOfEveryResultSet()
        {
            var lHelper = new RecordingHelper { mTables = new[] { Table("ann", "bob"), Table("cy") } };
            var lQueries = new PersonQueries(lHelper);

            // The rows of both result sets come back in order: two from the first table, then one
            // from the second.
            Assert.Equal(new[] { "ann", "bob", "cy" }, lQueries.Names("n").ToArray());
            Assert.Equal("%n%", lHelper.mParams["@part"]);

            // An empty first result set is passed over, so the single row of the second set is
            // returned.
            lHelper.mTables = new[] { Table(), Table("ann") };
            Assert.Equal("ann", lQueries.Name(1));
            lHelper.mTables = new[] { Table() };
            Assert.Null(lQueries.Name(1));
            lHelper.mTables = new[] { Table("ann"), Table("bob") };
            // Two rows spread over two result sets are still more than one, so the read throws.
            Assert.Throws<InvalidOperationException>(() => lQueries.Name(1));
        }

        [Fact]
        public void UnfitMethodsAndArgumentsAreRefused()
        {
            var lQueries = new PersonQueries(new RecordingHelper());
            // Initialize only logs the out parameter; the call then refuses it.
            lQueries.Initialize(typeof(PersonQueries));
            int lCount;
            Assert.Throws<NotSupportedException>(() => lQueries.Delete(1, out lCount));
            // ToString has no SqlCommand attribute, so the executor refuses it as the method
            // argument.
            Assert.Throws<ArgumentException>(() => lQueries.ExecuteNonQuery(typeof(PersonQueries).GetMethod("ToString")));
            // CountOlder declares three parameters and gets only one argument, so the count
            // mismatch is refused.
            Assert.Throws<ArgumentException>(() => lQueries.ExecuteScalar<int>(typeof(PersonQueries).GetMethod("CountOlder"), "ann"));
            Assert.Throws<InvalidOperationException>(() => lQueries.DeleteWithNullFactory(1));
        }
    }
}
