/*
 * Writes values as JSON text parameters and reads byte columns back by decoding UTF-8 JSON into T.
 */
using Newtonsoft.Json;
using SqlSugar;
using System.Data;
using System.Text;

namespace BelraNo.SqlSugarSupport;
public class BytesToJson: ISugarDataConverter
{
    public SugarParameter ParameterConverter<T>(object value, int i)
    {
        // The parameter name carries the index, e.g. i = 2 gives @myp2.
        return new SugarParameter("@myp" + i, JsonConvert.SerializeObject(value));
    }

    public T QueryConverter<T>(IDataRecord dr, int i)
    {
        byte[] values = (byte[])dr.GetValue(i);
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(values));
    }
}
