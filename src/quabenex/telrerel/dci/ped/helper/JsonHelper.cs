using System;
using System.Data;
using Newtonsoft.Json;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    /// <summary>Turns the JSON of "jason.*" typed params into a DataRow, DataTable or DataSet.</summary>
    public class JsonHelper
    {
        private static readonly JsonHelper m_jh = new JsonHelper();

        public static JsonHelper getInstance()
        {
            return m_jh;
        }

        /// <summary>A DataRow is read from one JSON object, as the only row of a table.</summary>
        public object Deserialize(string sJson, Type t)
        {
            if (t == typeof(DataRow))
                return JsonConvert.DeserializeObject<DataTable>("[" + sJson + "]").Rows[0];
            return JsonConvert.DeserializeObject(sJson, t);
        }
    }
}
