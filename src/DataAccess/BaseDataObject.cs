/*
 * Builds a column-ordinal cache and a matching select statement for data objects.
 */
using System.Collections.Generic;

namespace OpenSplash.DataAccess
{
    public abstract class BaseDataObject
    {
        protected static void PopulateSelectCache(string[] columns, string tableName, ref Dictionary<string, int> columnCache, ref string selectSql)
        {
            columnCache.Clear();

            // For columns {A, B} and table T, the cache becomes A to 0 and B to 1, and the SQL
            // becomes "select A,B from T"; duplicate column names make Add throw.
            for (int x = 0; x < columns.Length; columnCache.Add(columns[x], x), x++) ;

            selectSql = string.Format("select {0} from {1}", string.Join(",", columns), tableName);
        }
    }
}
