/*
 * Converts between SBVJ01 binary files and an in-memory tree of JsonObj, List<object>, long,
 * double, string, bool and null, and between that tree and JSON text through Newtonsoft.Json.
 * Deserialize checks the six-byte magic, then reads a length-prefixed UTF-8 id, an optional
 * version and one recursive tagged value. Serialize writes the same fields back in the same order.
 * The type tag constants are shared by ReadValue and WriteValue, so each tag must mean the same
 * thing in both.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalrenor.Json
{
	/// <summary>
	/// JSON folding options
	/// </summary>
	[Flags]
	public enum FoldMode
	{
		None = 0,
		Arrays = 1,
		Objects = 2,
		Both = Arrays | Objects
	}

	/* A JSON object; keys keep the order they were added in. */
	public class JsonObj : Dictionary<string, object>
	{
	}

	public static class Json5
	{
		/* SBVJ01 value types. */
		const byte TypeNull = 1, TypeDouble = 2, TypeBool = 3, TypeInteger = 4, TypeString = 5, TypeList = 6, TypeMap = 7;

		/* Reads a whole SBVJ01 file into a JsonObj with __id, __version and __content. */
		public static JsonObj Deserialize(BinaryReader stream)
		{
			string magic = Encoding.ASCII.GetString(stream.ReadBytes(6));

			if (magic != "SBVJ01")
				throw new Exception("Not a SBVJ01 file, found \"" + magic + "\".");

			var ret = new JsonObj();
			ret["__id"] = ReadString(stream);
			// A flag byte comes first, and any nonzero flag means a four-byte big-endian int
			// follows. BinaryReader reads little-endian, so the int is byte-swapped, and the
			// result is stored as int or null.
			ret["__version"] = stream.ReadByte() != 0 ? BinaryPrimitives.ReverseEndianness(stream.ReadInt32()) : null;
			ret["__content"] = ReadValue(stream);

			return ret;
		}

		static string ReadString(BinaryReader stream)
		{
			// The byte count is an unsigned VLQ, and the UTF-8 bytes follow it; for example, 0x05
			// followed by five bytes gives a five-byte string.
			return Encoding.UTF8.GetString(stream.ReadBytes((int)stream.ReadVLQUnsigned()));
		}

		static object ReadValue(BinaryReader stream)
		{
			byte type = stream.ReadByte();

			switch (type)
			{
				case TypeNull: return null;
				// The eight bytes hold a big-endian IEEE double, so they are swapped before
				// reinterpreting the bits.
				case TypeDouble: return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(stream.ReadInt64()));
				case TypeBool: return stream.ReadByte() != 0;
				// Signed integers keep the sign in the low bit; for example, an encoded 5 is odd,
				// so it becomes -(5>>1)-1 = -3.
				case TypeInteger: return stream.ReadVLQSigned();
				case TypeString: return ReadString(stream);
				case TypeList:
					var list = new List<object>();
					// The loop counts down from the stored element count, so a count of zero gives
					// an empty list.
					for (ulong n = stream.ReadVLQUnsigned(); n > 0; n--)
						list.Add(ReadValue(stream));
					return list;
				case TypeMap:
					var obj = new JsonObj();
					for (ulong n = stream.ReadVLQUnsigned(); n > 0; n--)
						obj[ReadString(stream)] = ReadValue(stream);
					return obj;
				default:
					throw new Exception("Unknown SBVJ value type " + type + ".");
			}
		}

		/* Writes a JsonObj with __id, __version and __content as a SBVJ01 file. */
		public static void Serialize(BinaryWriter stream, JsonObj obj)
		{
			stream.Write(Encoding.ASCII.GetBytes("SBVJ01"));
			// __id must be present and hold a string.
			WriteString(stream, obj["__id"] as string);

			/* Versioned only when there is a version. */
			obj.TryGetValue("__version", out object version);
			stream.Write(version != null);
			// Convert.ToInt32 accepts the long that Parse produces for a version read from JSON
			// text, as well as the int that Deserialize stores.
			if (version != null) stream.Write(BinaryPrimitives.ReverseEndianness(Convert.ToInt32(version)));

			WriteValue(stream, obj["__content"]);

			/* Nobody closes the file, so make sure it's all there. */
			stream.Flush();
		}

		static void WriteString(BinaryWriter stream, string s)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			stream.WriteVLQ((ulong)bytes.Length);
			stream.Write(bytes);
		}

		static void WriteValue(BinaryWriter stream, object thing)
		{
			switch (thing)
			{
				case null: stream.Write(TypeNull); break;
				case double d: stream.Write(TypeDouble); stream.Write(BinaryPrimitives.ReverseEndianness(BitConverter.DoubleToInt64Bits(d))); break;
				case bool b: stream.Write(TypeBool); stream.Write(b); break;
				// Only long maps to the integer tag, so a boxed int reaches the default case and
				// throws.
				case long l: stream.Write(TypeInteger); stream.WriteVLQ(l); break;
				case string s: stream.Write(TypeString); WriteString(stream, s); break;
				case List<object> list:
					stream.Write(TypeList);
					stream.WriteVLQ((ulong)list.Count);
					foreach (var x in list)
						WriteValue(stream, x);
					break;
				case JsonObj obj:
					stream.Write(TypeMap);
					stream.WriteVLQ((ulong)obj.Count);
					foreach (var x in obj)
					{
						WriteString(stream, x.Key);
						WriteValue(stream, x.Value);
					}
					break;
				default:
					// thing cannot be null here because the null case is handled first.
					throw new Exception("Can't write a " + thing.GetType().Name + " to SBVJ.");
			}
		}

		/* Reads JSON or JSON5 text into JsonObj, List, long, double, string, bool and null. */
		public static object Parse(string text)
		{
			// With date parsing off, date-looking strings stay strings, so they come back out as
			// SBVJ strings.
			return FromToken(JToken.ReadFrom(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None }));
		}

		static object FromToken(JToken token)
		{
			if (token is JObject)
			{
				var obj = new JsonObj();
				foreach (var x in (token as JObject).Properties())
					obj[x.Name] = FromToken(x.Value);
				return obj;
			}
			else if (token is JArray)
			{
				return token.Select(FromToken).ToList();
			}

			// Anything that is not an object or an array is a JValue, whose boxed Value is the
			// leaf.
			return (token as JValue).Value;
		}

		/* Writes JSON text, indented by the given number of spaces. */
		public static string Stringify(object thing, int indent)
		{
			var text = new StringWriter();

			// Symbol writes NaN and Infinity as bare words instead of throwing or quoting them.
			using (var writer = new JsonTextWriter(text) { Formatting = Formatting.Indented, Indentation = indent, FloatFormatHandling = FloatFormatHandling.Symbol })
			{
				JsonSerializer.CreateDefault().Serialize(writer, thing);
			}

			return text.ToString();
		}
	}
}
