/*
 * Runs the SBVJDecode program end to end by invoking the entry point of the assembly that holds
 * Json5, with console output captured in a StringWriter and files kept in a fresh temporary
 * directory. Input files are built byte by byte with Bytes or written as text. Each test then
 * checks the written file, the printed text or the inner exception.
 */
using Dalrenor.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SBVJDecode.Tests
{
	/* Runs the program as a user would; one class, so no two tests share the console at once. */
	public class ProgramTests
	{
		readonly StringWriter output = new StringWriter();
		/// <summary>
		/// xUnit makes a new instance for each test, so every test starts with its own empty
		/// directory, which the file count at the end of PrintsAndWritesNothing relies on.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory().FullName;

		public ProgramTests()
		{
			Console.SetOut(output);
		}

		static void Run(params string[] args)
		{
			// Invoke wraps anything the entry point throws in TargetInvocationException, so the
			// tests read the real error from InnerException.
			typeof(Json5).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}

		/* Strings go in with a one-byte length, doubles big-endian, numbers as one byte. */
		static byte[] Bytes(params object[] parts)
		{
			// Lengths are UTF-8 byte counts, so "Ünï☆" gets a length of 8. Reversing gives
			// big-endian doubles only on a little-endian host, and any other value such as 7
			// becomes the single byte 7.
			return parts.SelectMany(x =>
				x is byte[] raw ? raw :
				x is string s ? Encoding.UTF8.GetBytes(s).Prepend((byte)Encoding.UTF8.GetByteCount(s)) :
				x is double d ? BitConverter.GetBytes(d).Reverse() :
				new[] { Convert.ToByte(x) }).ToArray();
		}

		[Fact]
		public void SbvjToJson()
		{
			string input = Path.Combine(dir, "file.player"), json = Path.Combine(dir, "out.json");
			// After the magic and id come a byte 1, a four-byte big-endian version of 30, and type
			// 7 with 11 entries. Each entry is a name, then a type byte, then its value.
			File.WriteAllBytes(input, Bytes("SBVJ01"u8.ToArray(), "Player", 1, new byte[] { 0, 0, 0, 30 }, 7, 11,
				"neg", 4, new byte[] { 0x84, 0x57 }, "whole", 2, 1.0, "frac", 2, 2.5, "inf", 2, double.PositiveInfinity, "ninf", 2, double.NegativeInfinity, "nan", 2, double.NaN,
				"name", 5, "Ünï☆", "ok", 3, 1, "none", 1, "list", 6, 2, 4, 2, 5, "x", "map", 7, 1, "a", 3, 0));
			File.SetAttributes(input, FileAttributes.ReadOnly); // The program only reads it.

			Run(input, json);

			// Only inf and ninf are counted; NaN is not.
			Assert.Contains("Found 2 infinite value(s)", output.ToString());
			string text = File.ReadAllText(json);
			Assert.StartsWith("{\n  \"__id\"", text);
			// Whitespace is stripped so only the content is compared. The assertion expects
			// infinities as ±double.MaxValue, NaN as a bare token, and the input path to be added
			// as __sourceFile.
			Assert.Equal("""{"__id":"Player","__version":30,"__content":{"neg":-300,"whole":1.0,"frac":2.5,"inf":1.7976931348623157E+308,"ninf":-1.7976931348623157E+308,"nan":NaN,"name":"Ünï☆","ok":true,"none":null,"list":"""
				+ $$$"""[1,"x"],"map":{"a":false}},"__sourceFile":"{{{input}}}"}""", Regex.Replace(text, @"\s", ""));
		}

		[Theory]
		[InlineData("SBVJ02\u0002id\u0000\u0001", "found \"SBVJ02\"")]
		[InlineData("SBVJ01\u0002id\u0000\u0009", "type 9")]
		public void BadSbvjThrows(string content, string message)
		{
			string input = Path.Combine(dir, "bad.player");
			File.WriteAllText(input, content);

			// The two cases cover a wrong magic and an unknown value type.
			var e = Assert.Throws<TargetInvocationException>(() => Run(input));
			Assert.Contains(message, e.InnerException.Message);
		}

		[Fact]
		public void Json5ToSbvj()
		{
			string input = Path.Combine(dir, "thing.json5");
			File.WriteAllText(input, """
				{
					// a comment
					__id: 'Thing',
					__version: 2,
					__content: { n: -1, s: '2020-01-01T00:00:00', l: [true, null, 0.5,], },
				}
				""");

			Run(input);

			// With no output path given, the result goes beside the input with a .sbvj extension.
			// The date-like text stays a plain string (type 5), and the comment and trailing
			// commas are accepted.
			Assert.Equal(Bytes("SBVJ01"u8.ToArray(), "Thing", 1, new byte[] { 0, 0, 0, 2 }, 7, 3, "n", 4, 1, "s", 5, "2020-01-01T00:00:00", "l", 6, 3, 3, 1, 1, 2, 0.5),
				File.ReadAllBytes(Path.Combine(dir, "thing.sbvj")));
		}

		/* Each waits for a key after its message, which throws where input is redirected. */
		[Theory]
		[InlineData(null, "More properly: SBVJDecode <input file> [<output file>]")]
		[InlineData("{\"a\": 1}", "Or not? This is not a versioned file!")]
		[InlineData("hello", "The input file is either not a SBVJ file, or not a JSON object.")]
		public void PrintsAndWritesNothing(string content, string message)
		{
			string input = Path.Combine(dir, "in.json");
			if (content != null) File.WriteAllText(input, content);

			var e = Assert.Throws<TargetInvocationException>(() => Run(content == null ? new string[0] : new[] { input }));
			Assert.IsType<InvalidOperationException>(e.InnerException);
			Assert.Contains(message, output.ToString());
			// Only the input file, if one was written, may remain, so no output file was made.
			Assert.Equal(content == null ? 0 : 1, Directory.GetFiles(dir).Length);
		}
	}
}
