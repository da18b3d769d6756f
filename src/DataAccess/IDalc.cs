/*
 * Declares the data-access contract that PlaylistManager uses on one connection. It creates input
 * parameters, runs queries and commands, and groups writes in transactions that the caller starts
 * and then commits or rolls back.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace OpenSplash.DataAccess
{
    /// <summary>
    /// Data layer control: parameters, transactions, queries and commands on one connection.
    /// </summary>
    public interface IDalc : IDisposable
    {
        IDbDataParameter CreateInParameter(string name, DbType type);
        IDbDataParameter CreateInParameter(string name, DbType type, object value);

        IDbTransaction StartTransaction();
        void RollbackTransaction(IDbTransaction txn);
        void CommitTransaction(IDbTransaction txn);

        bool TableExists(string tableName);

        T Query<T>(string commandText);
        T Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters);
        IEnumerable<T> Query<T>(string commandText, Func<IDataRecord, T> projection);
        IEnumerable<T> Query<T>(string commandText, IEnumerable<IDbDataParameter> parameters, Func<IDataRecord, T> projection);

        /// <summary>
        /// As PlaylistManager uses it, createParameters builds a parameter list for a row and
        /// fillParameters copies that row's values into it; the overload with a transaction enlists
        /// the writes in it.
        /// </summary>
        void Update<T>(string commandText, IEnumerable<T> objects, Func<T, IDalc, IEnumerable<IDbDataParameter>> createParameters, Action<T, IEnumerable<IDbDataParameter>> fillParameters);
        void Update<T>(IDbTransaction txn, string commandText, IEnumerable<T> objects, Func<T, IDalc, IEnumerable<IDbDataParameter>> createParameters, Action<T, IEnumerable<IDbDataParameter>> fillParameters);

        int Execute(string commandText);
        int Execute(string commandText, IEnumerable<IDbDataParameter> parameters);
        int Execute(IDbTransaction txn, string commandText);
        int Execute(List<string> commands);
        int Execute(IDbTransaction txn, List<string> commands);
    }
}
