/*
 * Passes values through unchanged as parameters and reads byte columns back as UTF-8 strings.
 */
using SqlSugar;
using System.Data;
using System.Text;

namespace BelraNo.SqlSugarSupport;
public class BytesToStringConvert: ISugarDataConverter
{
    public SugarParameter ParameterConverter<T>(object value, int i)
    {
        return new SugarParameter("@myp" + i, value);
    }

    public T QueryConverter<T>(IDataRecord dr, int i)
    {
        byte[] values = (byte[])dr.GetValue(i);
        // Casting through object compiles for any T, but at run time T must be string or object.
        return (T)(object)Encoding.UTF8.GetString(values);
    }
}
