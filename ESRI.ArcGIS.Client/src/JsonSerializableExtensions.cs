/*
 * Turns any object implementing IJsonSerializable into JSON through ToJson, and returns null for
 * any other object.
 */
namespace ESRI.ArcGIS.Client
{
	internal static class JsonSerializableExtensions
	{
    /// <summary>
    /// Serializes the object to JSON when it implements <see cref="IJsonSerializable"/>.
    /// </summary>
    public static string SerializeToJson(this object o, System.Action jsonReady, out bool dataPending)
    {
      dataPending = false;
      if (o is IJsonSerializable)
        return (o as IJsonSerializable).ToJson();
      return null;
    }

    /// <summary>
    /// Lets a caller total pending children: the counter rises by one whenever the out overload
    /// reports pending data.
    /// </summary>
    public static string SerializeToJson(this object o, System.Action jsonReady, ref int dataPending)
    {
      bool childDataPending;
      string result = SerializeToJson(o, jsonReady, out childDataPending);
      if (childDataPending)
        dataPending++;
      return result;
    }
	}
}
