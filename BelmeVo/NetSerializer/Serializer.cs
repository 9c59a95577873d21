using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace BelmeVo.NetSerializer
{
	/// <summary>
	/// Writes and reads a graph of [Serializable] objects, such as the Model array a Device saves.
	/// The framework's binary formatter does the work.
	/// </summary>
	public static class Serializer
	{
		public static void Serialize(Stream stream, object data)
		{
			new BinaryFormatter().Serialize(stream, data);
		}

		public static object Deserialize(Stream stream)
		{
			return new BinaryFormatter().Deserialize(stream);
		}
	}
}
