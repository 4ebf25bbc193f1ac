using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Data.SQLite;

namespace db
{
    public class Startup
    {
        /// <summary>
        /// Needs the keys "sql", "dbPath" and "p", or the lookup throws. Returns a list of rows, a
        /// row count, true for a batch, or false when "sql" is neither a string nor a
        /// List&lt;string&gt;.
        /// </summary>
        public Object Invoke(Object input)
        {
            string connectionStringTemplate = "Data Source={0};Password={1};Synchronous=OFF;Journal Mode=MEMORY;cache_size=10000;";
            var parameters = (IDictionary<string, Object>)input;
            Object command = parameters["sql"];
            string dbPath = parameters["dbPath"].ToString();
            string p = parameters["p"].ToString();

            // The key is derived, not passed through: "ab" becomes "abab", then its SHA-1 as 40
            // lowercase hex chars. Changing this derivation changes the key for every existing
            // database.
            p = completeP(p);

            var connectionString = String.Format(connectionStringTemplate, dbPath, p);
            
            if (command is String)
            {
                var commandString = (string)command;
                // Only text starting with SELECT or WITH (any case, after optional leading
                // whitespace, then whitespace) is read as a query. Everything else runs as a
                // non-query and returns the affected row count.
                if (Regex.IsMatch(commandString, @"^\s*(select|with)\s", RegexOptions.IgnoreCase))
                    return ExecuteQuery(commandString, connectionString);
                else
                    return ExecuteNonQuery(commandString, connectionString);
            }
            else if (command is List<string>)
                return ExecuteNonQuery((List<string>)command, connectionString);
            else
                return false;
        }

        private string completeP(string p)
        {
            p += p;
            p = hash(p);
            return p;
        }

        private string hash(string s)
        {
            var data = Encoding.UTF8.GetBytes(s);
            byte[] hash = new SHA1CryptoServiceProvider().ComputeHash(data);
            return HexStringFromBytes(hash);
        }

        private string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                // Two digits per byte, so 20 SHA-1 bytes give 40 characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        private object ExecuteQuery(string commandString, string connectionString)
        {
            var resultSet = new List<object>();
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand(commandString, connection))
                {
                    connection.Open();

                    // CloseConnection closes the connection as soon as the reader is disposed.
                    using (var dataReader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                    {
                        // A WITH ahead of an INSERT, UPDATE or DELETE matches the query pattern
                        // but yields no columns, so the affected count is returned instead.
                        if (dataReader.FieldCount == 0) // a WITH clause before an insert, update or delete
                            return dataReader.RecordsAffected;
                        var fieldNames = new string[dataReader.FieldCount];
                        for (int fieldIndex = 0; fieldIndex < dataReader.FieldCount; fieldIndex++)
                        {
                            fieldNames[fieldIndex] = dataReader.GetName(fieldIndex);
                        }
                        while (dataReader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            var values = new object[dataReader.FieldCount];
                            dataReader.GetValues(values);
                            for (var fieldIndex = 0; fieldIndex < dataReader.FieldCount; fieldIndex++)
                            {
                                // Checking DBNull first keeps a NULL in a blob, Guid or DateTime
                                // column from being converted.
                                Type fieldType = values[fieldIndex] is DBNull ? typeof(DBNull) : dataReader.GetFieldType(fieldIndex); // a NULL stays as it is
                                if (fieldType == typeof(byte[]) || fieldType == typeof(char[])) // jsonparsing of these binary types just takes forever
                                    values[fieldIndex] = Convert.ToBase64String((byte[])values[fieldIndex]);
                                else if (fieldType == typeof(Guid) || fieldType == typeof(DateTime))
                                    values[fieldIndex] = values[fieldIndex].ToString();
                                else if (fieldType == typeof(System.Data.IDataReader)) // avoid json.net error 'Additional text encountered'
                                    values[fieldIndex] = "<IDataReader>";
                                row.Add(fieldNames[fieldIndex], values[fieldIndex]);
                            }
                            resultSet.Add(row);
                        }
                    }
                    return resultSet;
                }
            }
        }
        private object ExecuteNonQuery(string commandString, string connectionString)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand(commandString, connection))
                {
                    connection.Open();
                    return command.ExecuteNonQuery();
                }
            }
        }
        private object ExecuteNonQuery(List<string> commands, string connectionString)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                // If any command throws, Commit is never reached, so no statement in the batch is
                // committed.
                var transaction = connection.BeginTransaction();
                foreach (var commandString in commands)
                    using (var command = new SQLiteCommand(commandString, connection))
                        command.ExecuteNonQuery();
                transaction.Commit();
            }
            return true;
        }
    }
}
