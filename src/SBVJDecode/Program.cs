/*
 * A command-line converter that reads the first four characters of the input to pick a direction.
 * SBVJ files are decoded to indented JSON, and text starting with "{" is parsed and encoded to
 * SBVJ. Both paths replace infinite doubles inside __content with finite extremes, counting them
 * in the static infs field for the message. The output path comes from the second argument or is
 * derived from the input path.
 */
using Dalrenor.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SBVJDecode
{
	class Program
	{
		/// <summary>
		/// infs is never reset, so the count covers the whole run.
		/// </summary>
		static int infs = 0;

		/// <summary>
		/// Walks objects and lists recursively and replaces each element with whatever the
		/// recursive call returns. Only infinite doubles change.
		/// </summary>
		static object GoOverInfinity(object thing)
		{
			if (thing is JsonObj)
			{
				// The loop goes over a copy of the keys so that it can reassign values in the same
				// dictionary.
				var keys = (thing as JsonObj).Keys.ToList<string>();

				foreach (var x in keys)
				{
					(thing as JsonObj)[x] = GoOverInfinity((thing as JsonObj)[x]);
				}
			} else if (thing is List<object>)
			{
				for (int i = 0; i < (thing as List<object>).Count; i++)
				{
					(thing as List<object>)[i] = GoOverInfinity((thing as List<object>)[i]);
				}
			} else if (thing is double)
			{
				// Positive infinity becomes Double.MaxValue, about 1.8e308, and negative infinity
				// becomes Double.MinValue, about -1.8e308.
				if (Double.IsInfinity((double)thing)) { infs++; return (double)thing > 0 ? Double.MaxValue : Double.MinValue; }
			}

			return thing;
		}

		static void Main(string[] args)
		{
			string inputFile = String.Empty,
				   outputFile = String.Empty;

			if (args.Length == 0) // Yes I'm going to detect empty args...
			{
				Console.WriteLine("To use this, drop a Starbound Versioned JSON file or plain JSON file on this application's icon.");
				Console.WriteLine();
				Console.WriteLine("More properly: SBVJDecode <input file> [<output file>]");
				Console.WriteLine("If no output file is given, one is inferred.");

				Console.ReadKey(true);

				return;
			}

			inputFile = args[0];

			string fileType = String.Empty;

			using (var fileReader = new BinaryReader(File.Open(inputFile, FileMode.Open, FileAccess.Read)))
			{
				// Leading whitespace before "{" makes the file fall through to the final else
				// branch.
				fileType = new string(fileReader.ReadChars(4));
			}

			if (fileType == "SBVJ")
			{
				// For example, save.sbvj becomes save.json in the same folder.
				if (args.Length == 1) outputFile = Path.ChangeExtension(inputFile, "json");
				else                  outputFile = args[1];

				Console.WriteLine("Converting {0}, a SBVJ file, to {1}.", inputFile, outputFile);

				var obj = Json5.Deserialize(new BinaryReader(File.Open(inputFile, FileMode.Open, FileAccess.Read)));
				// Serialize writes only __id, __version and __content, so this key stays in the
				// JSON. It is read back at the "{" branch to choose the output path.
				obj["__sourceFile"] = inputFile; // Store the original file's path (sort of) to reuse it later.

				GoOverInfinity(obj["__content"]);

				if (infs > 0)
				{
					Console.WriteLine("Found {0} infinite value(s), replaced them with a large value.", infs);
				}

				File.WriteAllText(outputFile, Json5.Stringify(obj, 2));
			}
			else if (fileType.StartsWith("{"))
			{
				Console.WriteLine("Converting {0}, a plain JSON file, to SBVJ.", inputFile);
				
				// A top-level JSON value that is not an object gives null here.
				var obj = Json5.Parse(File.ReadAllText(inputFile)) as JsonObj;

				if (!obj.ContainsKey("__id"))
				{
					Console.WriteLine("Or not? This is not a versioned file!");
					Console.ReadKey(true);

					return;
				}

				if (args.Length == 1)
				{
					if (obj.ContainsKey("__sourceFile"))
					{
						Console.WriteLine("The source file indicates a name.");

						outputFile = obj["__sourceFile"] as string;
					}
					else outputFile = Path.ChangeExtension(inputFile, "sbvj");
				}
				else outputFile = args[1];
				
				Console.WriteLine("Saving as {0}.", outputFile);

				GoOverInfinity(obj["__content"]);

				if (infs > 0)
				{
					Console.WriteLine("Found {0} infinite value(s), replaced them with a large value.", infs);
				}

				// Serialize flushes the writer before returning.
				Json5.Serialize(new BinaryWriter(File.Open(outputFile, FileMode.Create)), obj);
			}
			else
			{
				Console.WriteLine("The input file is either not a SBVJ file, or not a JSON object.");
				Console.ReadKey(true);

				return;
			}
		}
	}
}
