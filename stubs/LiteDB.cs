// Stand-in for the platform's GSqlWraper data-access assembly, which is not available here.
// It runs the given SQL on PostgreSQL through Npgsql, on the connection string that
// valrelio.config names for the database.
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Config.VALRELIOServices;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Services.GSqlWraper
{
    public static class LiteDB
    {
        /// <summary>
        /// Fills dataSet, or a new DataSet when it is null, with the rows of sql.
        /// </summary>
        public static DataSet ExecuteDataSet(string sql, Action<IParameterSet> setParameters, DataSet dataSet,
            string databaseName = null, int? commandTimeout = null)
        {
            return execute(sql, setParameters, databaseName, delegate(NpgsqlCommand command)
            {
                DataSet result = dataSet ?? new DataSet();
                if (commandTimeout.HasValue)
                {
                    command.CommandTimeout = commandTimeout.Value;
                }

                new NpgsqlDataAdapter(command).Fill(result);
                return result;
            });
        }

        /// <summary>
        /// Returns one new T a row, filled by map.
        /// </summary>
        public static List<T> ExecuteAndGetInstanceList<T>(string sql, Action<IDataReader, T> map,
            Action<IParameterSet> setParameters) where T : new()
        {
            return execute(sql, setParameters, null, delegate(NpgsqlCommand command)
            {
                List<T> list = new List<T>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T item = new T();
                        map(reader, item);
                        list.Add(item);
                    }
                }

                return list;
            });
        }

        /// <summary>
        /// The same as ExecuteAndGetInstanceList: the SQL is run as the text it is given.
        /// </summary>
        public static List<T> ExecuteProAndGetInstanceList<T>(string sql, Action<IDataReader, T> map,
            Action<IParameterSet> setParameters) where T : new()
        {
            return ExecuteAndGetInstanceList(sql, map, setParameters);
        }

        private static TResult execute<TResult>(string sql, Action<IParameterSet> setParameters, string databaseName,
            Func<NpgsqlCommand, TResult> run)
        {
            SystemConfigSection config = VALRELIOConfigurationManager.GetSection<SystemConfigSection>();
            using (NpgsqlConnection connection = new NpgsqlConnection(config.ConnectionStrings[databaseName ?? "default"].Value))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                if (setParameters != null)
                {
                    setParameters(new ParameterSet(command));
                }

                return run(command);
            }
        }

        private class ParameterSet : IParameterSet
        {
            private readonly NpgsqlCommand _command;

            public ParameterSet(NpgsqlCommand command)
            {
                _command = command;
            }

            public void AddWithValue(string name, object value)
            {
                _command.Parameters.AddWithValue(name, value);
            }
        }
    }
}

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    /// <summary>
    /// Stand-in: the parameters of one command. Names arrive as ":NAME".
    /// </summary>
    public interface IParameterSet
    {
        void AddWithValue(string name, object value);
    }
}

namespace VALRELIO.Runtime.Common
{
    /// <summary>
    /// Stand-in: reads a column by its name.
    /// </summary>
    public static class DataReaderExtensions
    {
        public static bool IsDBNull(this IDataReader reader, string columnName)
        {
            return reader.IsDBNull(reader.GetOrdinal(columnName));
        }
    }
}

namespace VALRELIO.Runtime.Common.ExceptionHandling
{
    /// <summary>
    /// Stand-in: declares the namespace that the library imports; it uses none of its types.
    /// </summary>
    internal static class NamespaceDeclaration
    {
    }
}
