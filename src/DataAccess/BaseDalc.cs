using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using OpenSplash.Logging;
using OpenSplash.Utils;


namespace OpenSplash.DataAccess
{
    /// <summary>
    /// Base data layer control
    /// </summary>
    internal abstract class BaseDalc : IDalc
    {
        #region Constants

        /// <summary>
        /// GetCurrentMethod runs in BaseDalc's static initializer, so every derived class logs
        /// under BaseDalc.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Properties

        /// <summary>
        /// Gets the connection settings for when creating the database connection
        /// </summary>
        protected abstract ConnectionStringSettings Settings { get; }

        #endregion

        #region Member variables

        /// <summary>
        /// Member variable for the DbProviderFactory that will create the <see cref="IDbConnection"/>
        /// </summary>
        private DbProviderFactory providerFactory;

        /// <summary>
        /// Member variable for the <see cref="IDbConnection"/> that will be used to interact with the database
        /// </summary>
        protected IDbConnection conn;

        /// <summary>
        /// Boolean indicating whether to do more thorough logging
        /// </summary>
        private bool debug;

        /// <summary>
        /// This flag makes repeated Dispose calls do nothing after the first.
        /// </summary>
        private bool disposed;

        #endregion

        #region Constructors

        /// <summary>
        /// Create new instance of <see cref="DbProviderFactory"/> using the current database <see cref="ConnectionStringSettings"/>
        /// </summary>
        public BaseDalc()
            : this(false)
        { }

        /// <summary>
        /// Create new instance of <see cref="DbProviderFactory"/> using the current database <see cref="ConnectionStringSettings"/>
        /// </summary>
        /// <param name="logAll">
        /// Will log every command ran against the database
        /// </param>
        public BaseDalc(bool logAll)
        {
            // Settings is abstract and is read here, in the base constructor, before any derived
            // constructor body runs. An override must not depend on fields that a derived
            // constructor sets.
            providerFactory = new DbProviderFactory(Settings);
            conn = providerFactory.CreateConnection();
            debug = logAll;
        }

        ~BaseDalc()
        {
            // With false, the finalizer never touches the connection, since other managed objects
            // may already have been finalized.
            this.Dispose(false);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Tries to rollback <paramref name="transaction"/> and logs that the transaction couldn't be rolled back
        /// </summary>
        /// <param name="transaction">
        /// Optional. The transaction to rollback
        /// </param>
        protected void TryTransactionRollback(IDbTransaction transaction)
        {
            try
            {
                // InvalidOperationException means the transaction has already completed, so it is
                // only logged. Any other exception propagates to the caller.
                transaction.Rollback();
            }
            catch (InvalidOperationException ex)
            {
                logger.Warn("Failed to rollback transaction. The transaction has already been closed (most likely due to a rollback)", ex);
            }
        }

        /// <summary>
        /// Tries to commit <paramref name="transaction"/> and logs that the transaction couldn't be committed
        /// </summary>
        /// <param name="transaction">
        /// Optional. The transaction to commit
        /// </param>
        /// <exception cref="DbException">
        /// The transaction failed to commit. This can result from a connection error or an error in the underlying database
        /// </exception>
        protected void TryTransactionCommit(IDbTransaction transaction)
        {
            try
            {
                // InvalidOperationException means the transaction has already completed, so it is
                // only logged. Any other exception, such as a DbException from the database,
                // propagates.
                transaction.Commit();
            }
            catch (InvalidOperationException ex)
            {
                logger.Warn("Failed to commit transaction. The transaction has already been closed (most likely due to a rollback)", ex);
            }
        }

        /// <summary>
        /// Creates a command on the current connection
        /// </summary>
        /// <returns>
        /// the created <see cref="IDbCommand"/>
        /// </returns>
        protected IDbCommand CreateCommand()
        {
            return conn.CreateCommand();
        }

        /// <summary>
        /// Creates command with the properties supplied
        /// </summary>
        /// <param name="commandText">
        /// the SQL text
        /// </param>
        /// <param name="commandType">
        /// the <see cref="CommandType"/>
        /// </param>
        /// <returns>
        /// the created <see cref="IDbCommand"/>
        /// </returns>
        protected IDbCommand CreateCommand(string commandText, CommandType commandType)
        {
            IDbCommand command = CreateCommand();
            command.CommandText = commandText;
            command.CommandType = commandType;
            return command;
        }

        /// <summary>
        /// Creates command with the properties supplied
        /// </summary>
        /// <param name="commandText">
        /// the SQL text
        /// </param>
        /// <param name="commandType">
        /// the <see cref="CommandType"/>
        /// </param>
        /// <param name="transaction">
        /// The <see cref="IDbTransaction"/> to use
        /// </param>
        /// <returns>
        /// the created <see cref="IDbCommand"/>
        /// </returns>
        protected IDbCommand CreateCommand(string commandText, CommandType commandType, IDbTransaction transaction)
        {
            IDbCommand command = CreateCommand(commandText, commandType);
            // A null transaction leaves the command outside any transaction.
            command.Transaction = transaction;
            return command;
        }

        /// <summary>
        /// Creates command with the properties supplied
        /// </summary>
        /// <param name="commandText">
        /// the SQL text
        /// </param>
        /// <param name="commandType">
        /// the <see cref="CommandType"/>
        /// </param>
        /// <param name="parameters">
        /// the <see cref="IDbDataParameter"/>s to add to the command
        /// </param>
        /// <returns>
        /// the created <see cref="IDbCommand"/>
        /// </returns>
        protected IDbCommand CreateCommand(string commandText, CommandType commandType, List<IDbDataParameter> parameters)
        {
            IDbCommand command = CreateCommand(commandText, commandType);

            // The parameters list must not be null, because foreach over null throws
            // NullReferenceException.
            foreach (IDbDataParameter parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }

            return command;
        }

        /// <summary>
        /// Creates command with the properties supplied
        /// </summary>
        /// <param name="commandText">
        /// the SQL text
        /// </param>
        /// <param name="commandType">
        /// the <see cref="CommandType"/>
        /// </param>
        /// <param name="transaction">
        /// The <see cref="IDbTransaction"/> to use
        /// </param>
        /// <param name="parameters">
        /// the <see cref="IDbDataParameter"/>s to add to the command
        /// </param>
        /// <returns>
        /// the created <see cref="IDbCommand"/>
        /// </returns>
        protected IDbCommand CreateCommand(string commandText, CommandType commandType, IDbTransaction transaction, List<IDbDataParameter> parameters)
        {
            IDbCommand command = CreateCommand(commandText, commandType, transaction);

            // The parameters list must not be null, because foreach over null throws
            // NullReferenceException.
            foreach (IDbDataParameter parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }

            return command;
        }

        /// <summary>
        /// Creates a IN parameter with the name specified
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        public IDbDataParameter CreateInParameter(string name, DbType type)
        {
            return CreateParameter(name, type, ParameterDirection.Input);
        }

        /// <summary>
        /// Creates a IN parameter with the name specified
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        public IDbDataParameter CreateInParameter(string name, DbType type, object value)
        {
            return CreateParameter(name, type, value, ParameterDirection.Input);
        }

        /// <summary>
        /// Creates a IN parameter with the name specified
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <param name="value">
        /// the value of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected IDbDataParameter CreateInParameter(string name, DbType type, int size, object value)
        {
            return CreateParameter(name, type, value, size, ParameterDirection.Input);
        }

        /// <summary>
        /// Creates an out parameter
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected IDbDataParameter CreateOutParameter(string name, DbType type)
        {
            return CreateParameter(name, type, ParameterDirection.Output);
        }

        /// <summary>
        /// Creates an out parameter
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <param name="size">
        /// the size of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected IDbDataParameter CreateOutParameter(string name, DbType type, int size)
        {
            return CreateParameter(name, type, size, ParameterDirection.Output);
        }

        /// <summary>
        /// Creates a <see cref="IDbDataParameter"/> with the specified properties
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <param name="size">
        /// the size of the parameter
        /// </param>
        /// <param name="direction">
        /// the <see cref="ParameterDirection"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected IDbDataParameter CreateParameter(string name, DbType type, int size, ParameterDirection direction)
        {
            IDbDataParameter parameter = CreateParameter(name, type, direction);
            // Size is set after the parameter is built, so this value is the one that applies.
            parameter.Size = size;
            return parameter;
        }

        /// <summary>
        /// Creates a <see cref="IDbDataParameter"/> with the specified properties
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <param name="value">
        /// the value of the parameter
        /// </param>
        /// <param name="size">
        /// the size of the parameter
        /// </param>
        /// <param name="direction">
        /// the <see cref="ParameterDirection"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected IDbDataParameter CreateParameter(string name, DbType type, object value, int size, ParameterDirection direction)
        {
            IDbDataParameter parameter = CreateParameter(name, type, value, direction);
            // Size is set after the parameter is built, so this value is the one that applies.
            parameter.Size = size;
            return parameter;
        }

        /// <summary>
        /// Creates a <see cref="IDbDataParameter"/> with the specified properties
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <param name="value">
        /// the value of the parameter
        /// </param>
        /// <param name="direction">
        /// the <see cref="ParameterDirection"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected IDbDataParameter CreateParameter(string name, DbType type, object value, ParameterDirection direction)
        {
            IDbDataParameter parameter = CreateParameter(name, type, direction);
            // ADO.NET represents SQL NULL as DBNull.Value, so a null argument is stored that way
            // instead of leaving Value null.
            parameter.Value = value ?? DBNull.Value;

            return parameter;
        }

        /// <summary>
        /// Creates a <see cref="IDbDataParameter"/> with the specified properties
        /// </summary>
        /// <param name="name">
        /// the name of the parameter
        /// </param>
        /// <param name="type">
        /// the <see cref="DbType"/> of the parameter
        /// </param>
        /// <param name="direction">
        /// the <see cref="ParameterDirection"/> of the parameter
        /// </param>
        /// <returns>
        /// the created <see cref="IDbDataParameter"/>
        /// </returns>
        protected internal IDbDataParameter CreateParameter(string name, DbType type, ParameterDirection direction)
        {
            // Parameters come from the same factory as the connection, so they match the provider
            // that runs the commands.
            IDbDataParameter parameter = providerFactory.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Direction = direction;

            return parameter;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Opens the database connection if it is currently closed
        /// </summary>
        protected virtual void OpenConnection()
        {
            lock (conn)
            {
                if (conn == null)
                {
                    conn = providerFactory.CreateConnection();
                }

                // Open is called for any state other than Open, not only for Closed.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
            }
        }

        /// <summary>
        /// Closes the current database connection if it's open
        /// </summary>
        protected virtual void CloseAndDisposeConnection()
        {
            lock (conn)
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }

                    if (conn != null)
                    {
                        conn.Dispose();
                        conn = null;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a new transaction
        /// </summary>
        /// <returns>
        /// an <see cref="IDbTransaction"/> representing the new transaction
        /// </returns>
        #region StartTransaction

        public IDbTransaction StartTransaction()
        {
            OpenConnection();
            // BeginTransaction needs an open connection, which is why OpenConnection is called
            // first.
            return conn.BeginTransaction();
        }

        #endregion

        /// <summary>
        /// Rolls back the specified transaction
        /// </summary>
        /// <param name="txn">
        /// the <see cref="IDbTransaction"/> to rollback
        /// </param>
        #region RollbackTransaction

        public void RollbackTransaction(IDbTransaction txn)
        {
            if (txn != null)
            {
                try
                {
                    // Every exception from the rollback or the dispose is logged and not rethrown.
                    // This lets callers use it inside a catch block without replacing the
                    // exception they are handling.
                    TryTransactionRollback(txn);
                    txn.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to rollback transaction.", ex);
                }
            }
        }

        #endregion

        /// <summary>
        /// Commits the specified transaction
        /// </summary>
        /// <param name="txn">
        /// the <see cref="IDbTransaction"/> to commit
        /// </param>
        #region CommitTransaction

        public void CommitTransaction(IDbTransaction txn)
        {
            if (txn != null)
            {
                try
                {
                    // Any commit failure other than InvalidOperationException reaches the catch
                    // below, is rolled back and is rethrown. An InvalidOperationException is only
                    // logged inside TryTransactionCommit.
                    TryTransactionCommit(txn);
                }
                catch
                {
                    // This runs before the rethrow so the failed transaction is not left open. The
                    // finally block then disposes it whether or not the commit succeeded.
                    TryTransactionRollback(txn);
                    throw;
                }
                finally
                {
                    if (txn != null)
                        txn.Dispose();
                }
            }
        }

        #endregion

        protected abstract bool Exists(string type, string name);

        /// <summary>
        /// Checks whether the database contains a table <paramref name="tableName"/>
        /// </summary>
        /// <param name="tableName">
        /// The name of the table to check for
        /// </param>
        /// <returns>
        /// The boolean value of whether the table exists
        /// </returns>
        public bool TableExists(string tableName)
        {
            // The literal "table" is passed as is to the derived Exists implementation.
            return Exists("table", tableName);
        }

        /// <summary>
        /// Executes a query against the database and returns the first row if there is any
        /// </summary>
        /// <typeparam name="T">
        /// The type to return the value as
        /// </typeparam>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <returns>
        /// The value requested from the query
        /// </returns>
        public T Query<T>(string commandText)
        {
            // The arguments are checked before the connection is opened, so invalid input never
            // opens it.
            if (commandText == null)
                throw new ArgumentNullException("commandText must not be null");

            if (commandText.Length == 0)
                throw new ArgumentException("commandText must not be empty");

            OpenConnection();

            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                // Per-command logging happens only when the instance was created with logAll set
                // to true.
                if (debug)
                {
                    logger.DebugFormat("Executing query [{0}]", commandText);
                }

                // ExecuteScalar returns the first column of the first row, or null when there are
                // no rows. In that case the result is the type's default or MinValue, as
                // FromDbFormat decides.
                return (T)FromDbFormat(typeof(T), command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Executes a query against the database and returns the first row if there is any
        /// </summary>
        /// <typeparam name="T">
        /// The type to return the value as
        /// </typeparam>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <param name="parameters">
        /// The parameters to use
        /// </param>
        /// <returns>
        /// The value requested from the query
        /// </returns>
        public T Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters)
        {
            // The arguments are checked before the connection is opened, so invalid input never
            // opens it.
            if (commandText == null)
                throw new ArgumentNullException("commandText must not be null");

            if (commandText.Length == 0)
                throw new ArgumentException("commandText must not be empty");

            OpenConnection();

            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                command.Parameters.AddRange(parameters);

                if (debug)
                {
                    logger.DebugFormat("Executing query [{0}]", commandText);
                }

                return (T)FromDbFormat(typeof(T), command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Executes a query against the database and maps each result row to a new object
        /// </summary>
        /// <typeparam name="T">
        /// The type of the new objects
        /// </typeparam>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <param name="projection">
        /// The function to map the <see cref="IDataRecord"/> to <typeparamref name="T"/>
        /// </param>
        /// <returns>
        /// The objects of <typeparamref name="T"/> that were created from the query result
        /// </returns>
        public IEnumerable<T> Query<T>(string commandText, Func<IDataRecord, T> projection)
        {
            // An empty parameter set routes this call through the parameterised overload.
            return Query(commandText, Enumerable.Empty<IDbDataParameter>(), projection);
        }

        /// <summary>
        /// Executes a query against the database using parameters and maps each result row to a new object
        /// </summary>
        /// <typeparam name="T">
        /// The type of the new objects
        /// </typeparam>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <param name="projection">
        /// The function to map the <see cref="IDataRecord"/> to <typeparamref name="T"/>
        /// </param>
        /// <param name="parameters">
        /// The parameters to use
        /// </param>
        /// <returns>
        /// The objects of <typeparamref name="T"/> that were created from the query result
        /// </returns>
        public IEnumerable<T> Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters, Func<IDataRecord, T> projection)
        {
            // The arguments are checked before the connection is opened, so invalid input never
            // opens it.
            if (commandText == null)
                throw new ArgumentNullException("commandText must not be null");

            if (commandText.Length == 0)
                throw new ArgumentException("commandText must not be empty");

            OpenConnection();

            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                // An empty parameter set, as passed by the overload without parameters, skips
                // AddRange.
                if (parameters.Any())
                {
                    command.Parameters.AddRange(parameters);
                }

                if (debug)
                {
                    logger.DebugFormat("Executing query [{0}]", commandText);
                }

                using (IDataReader reader = command.ExecuteReader())
                {
                    // ToList reads every row while the reader is still open. Rows read lazily
                    // after the using block would come from a disposed reader.
                    return reader.Select(projection).ToList();
                }
            }
        }

        public void Update<T>(string commandText, IEnumerable<T> objects, Func<T, IDalc, IEnumerable<IDbDataParameter>> createParameters, Action<T, IEnumerable<IDbDataParameter>> fillParameters)
        {
            // StartTransaction also opens the connection, so the whole batch shares one
            // transaction.
            IDbTransaction transaction = StartTransaction();

            try
            {
                // The commit happens only after every object has been written.
                Update(transaction, commandText, objects, createParameters, fillParameters);
                CommitTransaction(transaction);
            }
            catch
            {
                // As with Execute, the batch is rolled back and the caller sees the failure.
                RollbackTransaction(transaction);
                throw;
            }
        }

        public void Update<T>(IDbTransaction txn, string commandText, IEnumerable<T> objects, Func<T, IDalc, IEnumerable<IDbDataParameter>> createParameters, Action<T, IEnumerable<IDbDataParameter>> fillParameters)
        {
            if (commandText == null)
                throw new ArgumentNullException("commandText must not be null");

            if (commandText.Length == 0)
                throw new ArgumentException("commandText must not be empty");

            if (objects == null)
                throw new ArgumentNullException("objects must not be null");

            // An empty sequence does nothing and does not open the connection.
            if (objects.Any())
            {
                OpenConnection();

                using (IDbCommand command = CreateCommand(commandText, CommandType.Text, txn))
                {
                    // create all parameters in the query using each property that's not null
                    // this is a trade-off for a little startup cost for better performance overall

                    command.Parameters.AddRange(createParameters(objects.First(), this));

                    // iterate through the objects
                    // re-use the command so we only have to parse once
                    foreach (T o in objects)
                    {
                        // Every object refills the same parameter set, which was built from the
                        // first object only. Each later object must therefore fit that first
                        // object's parameters.
                        fillParameters(o, command.Parameters.Cast<IDbDataParameter>());

                        if (debug)
                        {
                            logger.DebugFormat("Executing command [{0}]", commandText);
                        }

                        // The statement runs once per object on one reused command, so the SQL is
                        // parsed once for the whole batch.
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Executes a SQL command against the database and returns the number of rows affected
        /// </summary>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <returns>
        /// The number of rows affected
        /// </returns>
        public int Execute(string commandText)
        {
            // A single statement is wrapped in a list so it gets its own transaction. A null or
            // empty text is then skipped and returns 0 instead of throwing.
            return Execute(new List<string>() { commandText });
        }

        /// <summary>
        /// Executes a SQL command with the supplied <see cref="IDbDataParameter"/> against the database and returns the number of rows affected
        /// </summary>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <param name="parameters">
        /// The parameters to use
        /// </param>
        /// <returns>
        /// The number of rows affected
        /// </returns>
        public int Execute(string commandText, IEnumerable<IDbDataParameter> parameters)
        {
            // The arguments are checked before the connection is opened, so invalid input never
            // opens it.
            if (commandText == null)
                throw new ArgumentNullException("commandText must not be null");

            if (commandText.Length == 0)
                throw new ArgumentException("commandText must not be empty");

            int rowsAffected = 0;
            OpenConnection();

            using (IDbCommand command = CreateCommand(commandText, CommandType.Text))
            {
                command.Parameters.AddRange(parameters);
                
                if (debug)
                {
                    logger.DebugFormat("Executing query [{0}]", commandText);
                }

                rowsAffected = command.ExecuteNonQuery();
            }

            return rowsAffected;
        }

        /// <summary>
        /// Executes a SQL command against the database and returns the number of rows affected
        /// </summary>
        /// <param name="txn">
        /// The <see cref="IDbTransaction"/> to use for the query
        /// </param>
        /// <param name="commandText">
        /// The SQL to execute
        /// </param>
        /// <returns>
        /// The number of rows affected
        /// </returns>
        public int Execute(IDbTransaction txn, string commandText)
        {
            // This runs in the caller's transaction and does not commit; committing is left to the
            // caller.
            return Execute(txn, new List<string>() { commandText });
        }

        /// <summary>
        /// Executes a list of SQL commands on the database and returns the number of rows affected
        /// </summary>
        /// <param name="commands">
        /// The commands to execute
        /// </param>
        /// <returns>
        /// The number of rows affected
        /// </returns>
        public int Execute(List<string> commands)
        {
            // The command list runs in its own transaction, so either all statements are committed
            // or the batch is rolled back.
            IDbTransaction transaction = StartTransaction();
            int rowsAffected = 0;

            try
            {
                rowsAffected = Execute(transaction, commands);
                CommitTransaction(transaction);
            }
            catch
            {
                // The rollback happens first, then the original exception is rethrown unchanged.
                RollbackTransaction(transaction);
                throw;
            }

            return rowsAffected;
        }

        /// <summary>
        /// Executes a list of SQL commands on the database with the supplied <see cref="IDbTransaction"/> and returns the number of rows affected
        /// </summary>
        /// <param name="txn">
        /// The <see cref="IDbTransaction"/> to use for the query
        /// </param>
        /// <param name="commands">
        /// The commands to execute
        /// </param>
        /// <returns>
        /// The number of rows affected
        /// </returns>
        public int Execute(IDbTransaction txn, List<string> commands)
        {
            if (commands == null)
                throw new ArgumentNullException("commands must not be null");

            // An empty list throws here, while a list of only empty strings returns 0.
            if (commands.Count == 0)
                throw new ArgumentException("commands must not be empty");

            int rowsAffected = 0;
            OpenConnection();
            
            using (IDbCommand command = CreateCommand(String.Empty, CommandType.Text, txn))
            {
                foreach (string commandText in commands)
                {
                    // The text is cleared before each entry, so a skipped entry never leaves the
                    // previous statement on the shared command.
                    command.CommandText = String.Empty;

                    // Null or empty entries are skipped and leave the count unchanged. A list
                    // holding only such entries therefore returns 0 without error.
                    if (!String.IsNullOrEmpty(commandText))
                    {
                        if (debug)
                        {
                            logger.DebugFormat("Executing command [{0}]", commandText);
                        }

                        command.CommandText = commandText;
                        // Each command overwrites the count, so the result is the last executed
                        // command's row count and not a total. For example, commands affecting 3
                        // and then 5 rows return 5.
                        rowsAffected = command.ExecuteNonQuery();
                    }
                }
            }

            return rowsAffected;
        }

        #endregion

        /// <summary>
        /// Parses the value returned from the database into the specified type
        /// </summary>
        /// <param name="type">
        /// the type we're parsing to
        /// </param>
        /// <param name="value">
        /// the value we're parsing from
        /// </param>
        private object FromDbFormat(Type type, object value)
        {
            // DBNull is folded into null so the branches below only have to test for null.
            if (Convert.IsDBNull(value))
            {
                value = null;
            }

            if (type == typeof(DateTime))
            {
                if (value == null)
                {
                    // A NULL date yields DateTime.MinValue rather than throwing.
                    return DateTime.MinValue;
                }

                // SQLite integers normally arrive as long, so conversion is only needed for other
                // numeric or string values. For example, the string "1500" becomes 1500L.
                if (value is long == false)
                {
                    value = Convert.ToInt64(value);
                }

                return Hyena.DateTimeUtil.ToDateTime((long)value);
            }
            else if (type == typeof(TimeSpan))
            {
                if (value == null)
                {
                    // A NULL duration yields TimeSpan.MinValue rather than throwing.
                    return TimeSpan.MinValue;
                }

                if (value is long == false)
                {
                    value = Convert.ToInt64(value);
                }

                // The stored number is read as milliseconds. For example, 90000 gives 1 minute 30
                // seconds.
                return TimeSpan.FromMilliseconds((long)value);
            }
            else if (value == null)
            {
                // A null value becomes default for value types, such as 0 or false, and null for
                // reference types. DateTime and TimeSpan are handled above, so they get MinValue
                // instead of their default.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            else if (type == typeof(bool))
            {
                return (long)value == 1;
            }
            else if (type == typeof(double?))
            {
                if (value == null)
                {
                    return null;
                }

                return (double?)Convert.ToDouble(value);
            }
            else if (type.IsEnum)
            {
                // Enum.ToObject takes the underlying integral value, so a stored 2 becomes the
                // member whose value is 2. A number with no named member still produces an enum
                // value.
                return Enum.ToObject(type, value);
            }
            else
            {
                // Values such as a long 42 requested as int are converted to 42. A value outside
                // the target range throws OverflowException, and an unconvertible value throws
                // InvalidCastException or FormatException.
                return Convert.ChangeType(value, type);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);

            // The resources have already been released, so the finalizer is not needed anymore.
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // The connection is closed only when disposal is explicit, never from the finalizer.
            if (disposing)
            {
                CloseAndDisposeConnection();
            }

            disposed = true;
        }

        #endregion
    }
}
