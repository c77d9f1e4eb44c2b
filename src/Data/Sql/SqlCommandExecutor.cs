/*
 * Runs SQL commands declared by a SqlCommandAttribute on a method and fills their parameters from
 * that method's call arguments. Each method gets a CommandTemplate, built on first use or in
 * advance by Initialize, and kept in a cache for the executor's lifetime. The cache is guarded by
 * a reader-writer lock. To build a template, each method parameter is mapped to a SqlParameter:
 * for stored procedures the parameters are read from the database, and for text commands they are
 * created by name. Each Execute call asks the helper for a new command, fills it from the template
 * with the given arguments, runs it as a scalar, non-query or reader, and then disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Transactions;
using Common;
using Common.Attributes;
using Common.Logging;
using Common.Threading;

namespace Common.Data.Sql
{
    public class SqlCommandExecutor
    {
        protected ISqlHelper SqlHelperInstance { get; set; }
        /// <summary>
        /// Cache of built templates keyed by method; entries are only added, never removed, so each
        /// method is built once per executor.
        /// </summary>
        private readonly Dictionary<MethodBase, CommandTemplate> mTemplates = new Dictionary<MethodBase, CommandTemplate>();
        /// <summary>
        /// Guards every read and write of mTemplates, because templates may be built from several
        /// threads at once.
        /// </summary>
        private readonly System.Threading.ReaderWriterLock mTemplateLock = new System.Threading.ReaderWriterLock();

        public SqlCommandExecutor(ISqlHelper pCustomOperatorHelper)
        {
            SqlHelperInstance = pCustomOperatorHelper;
        }

        /// <summary>
        /// A method without SqlCommandAttribute makes MakeTemplate throw ArgumentException before
        /// any command runs; the command is disposed whether execution succeeds or throws.
        /// </summary>
        public T ExecuteScalar<T>(MethodBase pMethod, params object[] pArgs)
        {
            if (pMethod == null) throw new ArgumentNullException("pMethod");
            using (var command = SqlHelperInstance.CreateCommand())
            {
                GetTemplate(pMethod).MakeCommand(command, pArgs);
                return SqlHelperInstance.ExecuteAsScalar<T>(command);
            }
        }

        public void ExecuteNonQuery(MethodBase pMethod, params object[] pArgs)
        {
            if (pMethod == null) throw new ArgumentNullException("pMethod");
            using (var command = SqlHelperInstance.CreateCommand())
            {
                GetTemplate(pMethod).MakeCommand(command, pArgs);
                SqlHelperInstance.ExecuteAsNonQuery(command);
            }
        }

        /// <summary>
        /// This is an iterator, so nothing runs, not even the null check, until the caller starts
        /// enumerating; the command and reader stay open while the caller walks the results.
        /// </summary>
        public IEnumerable<T> ExecuteObjectReader<T>(MethodBase pMethod, Func<IDataRecord, T> pObjectReader, params object[] pArgs)
        {
            SqlCommand command = null;
            try
            {
                if (pMethod == null) throw new ArgumentNullException("pMethod");
                command = SqlHelperInstance.CreateCommand();
                GetTemplate(pMethod).MakeCommand(command, pArgs);
                using (var reader = SqlHelperInstance.ExecuteAsDataReader(command))
                {
                    while (true)
                    {
                        // Drains the current result set before moving on, so rows from every
                        // result set come out in one sequence.
                        while (reader.Read())
                        {
                            yield return pObjectReader(reader);
                        }
                        if (!reader.NextResult()) break;
                    }
                }
            }
            finally
            {
                // Runs when enumeration finishes, throws, or the enumerator is disposed early, so
                // a partly read result still frees the command.
                if (command != null) command.Dispose();
            }
        }

        /// <summary>
        /// Enumerates the reader, which disposes the command at the end; returns default(T) when
        /// there are no rows and throws InvalidOperationException when there is more than one row
        /// across all result sets.
        /// </summary>
        public T ExecuteObjectRead<T>(MethodBase pMethod, Func<IDataRecord, T> pObjectReader, params object[] pArgs)
        {
            return ExecuteObjectReader(pMethod, pObjectReader, pArgs).SingleOrDefault();
        }

        /// <summary>
        /// Looks the method up under a read lock and takes the write lock only on a miss, so
        /// lookups of templates that are already built do not wait on each other.
        /// </summary>
        private CommandTemplate GetTemplate(MethodBase pMethod)
        {
            using (var readerLock = new ReaderWriterLockGuard(mTemplateLock, ReaderWriterLockGuard.LockType.ForReading))
            {
                CommandTemplate result = null;
                if (!mTemplates.TryGetValue(pMethod, out result))
                {
                    using (new ReaderWriterLockGuard(mTemplateLock, ReaderWriterLockGuard.LockType.ForWriting))
                    {
                        if (!mTemplates.TryGetValue(pMethod, out result)) //Check again in case another thread changed this between exit of read lock and entry into write lock
                        {
                            result = MakeTemplate(pMethod);
                            mTemplates.Add(pMethod, result);
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Requires SqlCommandAttribute on the method; its IsStoredProcedure flag picks both the
        /// command type and how the parameter metadata is found.
        /// </summary>
        private CommandTemplate MakeTemplate(MethodBase pMethod)
        {
            SqlCommandAttribute declaredCommandAttribute = null;
            if (!AttributeHelper<SqlCommandAttribute>.TryGetAttribute(pMethod, out declaredCommandAttribute))
                throw new ArgumentException(String.Format("The Method {0} does not declare the attribute {1}", pMethod, typeof(SqlCommandAttribute).AssemblyQualifiedName));

            if (cLog.IsDebugEnabled)
                cLog.DebugFormat("MakeTemplate({0}): Creating SqlCommand Template for method {0}", null, pMethod);

            var tResult = new CommandTemplate(declaredCommandAttribute.IsStoredProcedure ? System.Data.CommandType.StoredProcedure : System.Data.CommandType.Text);
            tResult.Method = pMethod;
            tResult.CommandAttribute = declaredCommandAttribute;

            if (cLog.IsDebugEnabled)
                cLog.DebugFormat("MakeTemplate({0}): Procedure {1}", null, pMethod, declaredCommandAttribute.CommandText);


            #region Create Factory
            // The stored-procedure factory queries the database once, here, so building a
            // procedure template needs a working connection; the text factory makes only bare
            // named parameters.
            var lRealParamFactoy = (IRealParameterFactory)null;
            if (declaredCommandAttribute.IsStoredProcedure) lRealParamFactoy = new StoredProcedureRealParameterFactory(SqlHelperInstance, declaredCommandAttribute);
            else lRealParamFactoy = new TextRealParameterFactory();
            #endregion

            tResult.Parameters.AddRange(MakeParamTemplates(pMethod, lRealParamFactoy));

            if (cLog.IsDebugEnabled)
                cLog.DebugFormat("MakeTemplate({0}): Completed", null, pMethod);

            return tResult;
        }

        private interface IRealParameterFactory { SqlParameter Get(String pParameterName); }

        private class StoredProcedureRealParameterFactory : IRealParameterFactory
        {
            private SqlParameterCollection mRealParameters;
            private SqlCommandAttribute mCommandAttribute;

            public StoredProcedureRealParameterFactory(ISqlHelper pSqlHelper, SqlCommandAttribute pCommandAttribute)
            {
                mCommandAttribute = pCommandAttribute;
                // Suppress runs the metadata lookup outside any ambient transaction, so a
                // transaction the caller has open is not enlisted by this lookup.
                using (var lScope = new TransactionScope(TransactionScopeOption.Suppress))
                using (var lCommand = pSqlHelper.CreateCommand())
                using (var lConnection = pSqlHelper.CreateConnection())
                {
                    try
                    {
                        lConnection.Open();

                        lCommand.CommandText = mCommandAttribute.CommandText;
                        lCommand.CommandType = System.Data.CommandType.StoredProcedure;
                        lCommand.Connection = lConnection;

                        // Asks SQL Server for the procedure's parameter list and fills
                        // lCommand.Parameters with names, types and directions.
                        SqlCommandBuilder.DeriveParameters(lCommand);


                        mRealParameters = lCommand.Parameters;
                        lScope.Complete();
                    }
                    catch (Exception e)
                    {
                        // Any failure (connection, missing procedure, permissions) is rethrown as
                        // ArgumentException naming the procedure, with the original exception as
                        // inner.
                        throw new ArgumentException(String.Format(" Failed to read parameter information for the stored procedure {0}", mCommandAttribute.CommandText), e);
                    }
                }
            }

            public SqlParameter Get(string pParameterName)
            {
                // A mapped name that the procedure lacks fails here, so a misnamed method
                // parameter or SqlParam shows up when the template is built, not on a later call.
                if (!mRealParameters.Contains(pParameterName)) throw new ArgumentException(String.Format("The Stored Procedure {0} does not contain a parameter with the name {1}.", mCommandAttribute.CommandText, pParameterName));
                return mRealParameters[pParameterName];
            }
        }

        private class TextRealParameterFactory : IRealParameterFactory
        {
            public SqlParameter Get(string pParameterName)
            {
                // Carries only the name; type and size are left to the defaults of a new
                // SqlParameter.
                return new SqlParameter() { ParameterName = pParameterName };
            }
        }

        /// <summary>
        /// Lets subclasses fill a command they created themselves, using the same cached template
        /// as the Execute methods.
        /// </summary>
        protected void MakeCommand(MethodBase pMethod, SqlCommand pCmd, params object[] pArgs)
        {
            GetTemplate(pMethod).MakeCommand(pCmd, pArgs);
        }
        private static readonly ILog cLog = LogFactory.GetLogger(typeof(SqlCommandExecutor));

        private static List<ParamTemplate> MakeParamTemplates(MethodBase pMethod, IRealParameterFactory pRealParameterFactory)
        {
            List<ParamTemplate> tResult = new List<ParamTemplate>();
            var lParams = pMethod.GetParameters();
            foreach (var lParam in lParams)
            {
                try
                {

                    // Rejects parameters flagged IsIn or IsOut, such as out parameters, before any
                    // mapping is made.
                    if (lParam.IsIn || lParam.IsOut) throw new NotSupportedException("In and Out parameter types are not supported");

                    SqlParamAttribute lParamMapping = null;
                    if (!AttributeHelper<SqlParamAttribute>.TryGetAttribute(lParam, out lParamMapping))
                        lParamMapping = new SqlParamAttribute();

                    if (lParamMapping.ParameterName == null)
                    {
                        lParamMapping.ParameterName = "@" + lParam.Name;
                        if (cLog.IsDebugEnabled)
                            cLog.DebugFormat("MakeParamTemplates({0}): The parameter {1} does declare a ParameterName mapping. Defaulting to [SqlParam(ParameterName = {2})]", null, pMethod, lParam, lParamMapping.ParameterName);
                    }

                    SqlParameter lRealParam = null;
                    // Ignored parameters skip the factory, so they need no matching procedure
                    // parameter and keep a null real parameter in their template.
                    if (!lParamMapping.Ignore)
                        lRealParam = pRealParameterFactory.Get(lParamMapping.ParameterName);

                    var lParamTemplate = new ParamTemplate(lRealParam, lParam, lParamMapping);
                    tResult.Add(lParamTemplate);

                    if (cLog.IsDebugEnabled)
                    {
                        if (!lParamMapping.Ignore)
                            cLog.DebugFormat("MakeParamTemplates({0}): Mapping parameter {1} of type {2} to {3} of type {4} via {5}", null, pMethod, lParamTemplate.Param.Name, lParamTemplate.Param.ParameterType, lParamTemplate.RealParamTemplate.ParameterName, lParamTemplate.RealParamTemplate.SqlDbType, lParamTemplate.ParamFactory.GetType());
                        else
                            cLog.DebugFormat("MakeParamTemplates({0}): Ignoring parameter {1} of type {2} ", null, pMethod, lParamTemplate.Param.Name, lParamTemplate.Param.ParameterType);
                    }

                }
                catch (Exception e)
                {
                    cLog.ErrorFormat("MakeParamTemplates({0}): An Exception occured whilst processing the parameter {1}", e, pMethod, lParam);
                    // Rethrows with the original stack trace after logging the parameter that
                    // failed.
                    throw;
                }
            }
            return tResult;
        }

        public void Initialize<T>(T pInstance)
        {
            // Only the static type T is used; pInstance itself is never read.
            Initialize(typeof(T));
        }

        public void Initialize(Type pType)
        {
            if (pType == null) throw new ArgumentNullException("pType");
            // Scans public and non-public, instance and static methods, and builds templates only
            // for those carrying SqlCommandAttribute.
            foreach (var lMethod in pType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                try
                {
                    if (!AttributeHelper<SqlCommandAttribute>.IsDeclared(lMethod)) continue;
                    GetTemplate(lMethod);
                }
                catch (Exception e)
                {
                    // Because a failed build is logged and not cached, the same method throws
                    // again on its first real call.
                    cLog.ErrorFormat("Method {0} of Type {1} threw an exception during initialization; Exception will be swallowed", e, lMethod, pType);
                }
            }
        }
    }
}
