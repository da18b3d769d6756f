/*
 * Persists configuration sections as rows of a CoreConfiguration table through a data-access
 * object, with each row pairing a section name and its serialized text. Load clears the in-memory
 * configs, calls Merge, then deserializes every queried row into a DbConfig. Save serializes each
 * held config and writes them all with one upsert, while Save(name) writes only the first config
 * with that name. The nested row type supplies the mapper and parameter callbacks that the
 * data-access calls need.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OpenSplash.DataAccess;
using OpenSplash.Utils;

namespace OpenSplash.Configuration
{
    internal class DbConfigSource : BaseConfigSource
    {
        private BaseDalc dalc;
        private static readonly string DbConfigDataObjectSelect = "select Key, Value from CoreConfiguration";
        private static readonly string DbConfigDataObjectUpdate = "insert or replace into CoreConfiguration ( Key, Value ) values ( @Key, @Value )";

        public DbConfigSource(BaseDalc dataAccess)
        {
            this.dalc = dataAccess;
        }

        public override IConfig AddConfig(string name)
        {
            DbConfig config = new DbConfig(name, this);
            Configs.Add(config);

            return config;
        }

        public void Load()
        {
            // Clearing first means configs added in memory since the last save are discarded on
            // reload.
            Configs.Clear();
            Merge(this);
            IEnumerable<DbConfigDataObject> data = dalc.Query<DbConfigDataObject>(DbConfigDataObjectSelect, DbConfigDataObject.Read);
            foreach (DbConfigDataObject dbConfig in data)
            {
                Configs.Add(DbConfig.Deserialize(dbConfig.Name, this, dbConfig.Xml));
            }
        }

        public override void Reload()
        {
            Load();
        }

        public override void Save()
        {
            List<DbConfigDataObject> update = new List<DbConfigDataObject>();
            foreach (DbConfig config in Configs)
            {
                update.Add(new DbConfigDataObject { Name = config.Name, Xml = DbConfig.Serialize(config) });
            }

            dalc.Update<DbConfigDataObject>(DbConfigDataObjectUpdate, update,
                DbConfigDataObject.GenerateParameters, DbConfigDataObject.FillParameters);
        }

        public void Save(string name)
        {
            // First throws InvalidOperationException when no config has this name; with duplicate
            // names, only the earliest is saved.
            DbConfig config = (DbConfig)Configs.Where(dbc => dbc.Name == name).First();
            DbConfigDataObject update = new DbConfigDataObject { Name = config.Name, Xml = DbConfig.Serialize(config) };
            dalc.Update<DbConfigDataObject>(DbConfigDataObjectUpdate, update.AsEnumerable(),
                DbConfigDataObject.GenerateParameters, DbConfigDataObject.FillParameters);
        }

        class DbConfigDataObject
        {
            internal string Name { get; set; }
            internal string Xml { get; set; }

            /// <summary>
            /// Maps the Key column to Name and the Value column to Xml for each record the select
            /// returns.
            /// </summary>
            internal static Func<IDataRecord, DbConfigDataObject> Read = record => new DbConfigDataObject
            {
                Name = record.GetValue<string>("Key"),
                Xml = record.GetValue<string>("Value")
            };

            public static Func<DbConfigDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>
                                                                                                                  {
                                                                                                                      dalc.CreateInParameter("@Key", DbType.String),
                                                                                                                      dalc.CreateInParameter("@Value", DbType.String),
                                                                                                                  };

            public static Action<DbConfigDataObject, IEnumerable<IDbDataParameter>> FillParameters = (instance, parameters) =>
                                                                                     {
                                                                                         // Parameters are found by name rather than position,
                                                                                         // and First throws if GenerateParameters did not
                                                                                         // create one with this name.
                                                                                         parameters.Where(p => p.ParameterName == "@Key").First().Value = instance.Name;
                                                                                         parameters.Where(p => p.ParameterName == "@Value").First().Value = instance.Xml;
                                                                                     };
        }
    }
}
