/*
 * Runs a command-line extractor for BSA archives: arguments become Command objects, which are
 * sorted so that setup runs before loading and loading runs before listing or extraction, and are
 * then executed in turn. Initialize stores the base directory and archive name in static fields.
 * LoadBsa parses the archive's tables into further static fields and keeps the archive stream
 * open, and the list and extract commands read that shared state. Any exception stops the
 * remaining commands and prints its message followed by the usage text.
 */
using System;
using System.IO;
using System.Collections;

namespace BSAReader
{
	internal class Global
	{
		/// <summary>
		/// Static state shared by the commands; it is only usable after Initialize and then LoadBsa
		/// have executed, an order that GetCommands arranges by sorting.
		/// </summary>
		private static BSAHeader bsaHeader;
		private static string bsaFilename;
		/// <summary>
		/// Left open after LoadBsa so that each extraction can seek into the archive through
		/// bsaFileReader.
		/// </summary>
		private static FileStream bsaFile;
		private static BinaryReader bsaFileReader;
		/// <summary>
		/// bsaFiles maps each full stored path to its BSAFile; bsaFilenameToBSAFile maps only the
		/// bare file name and keeps the first entry when several folders hold the same name.
		/// </summary>
		private static Hashtable bsaFiles;
		private static Hashtable bsaFilenameToBSAFile;
		private static string baseDir;

		[STAThread]
		static void Main(string[] args)
		{
			// With no arguments, command parsing is skipped and only the banner and usage are
			// printed.
			bool showUsage = args.Length == 0;
			feedback("BSA File Extractor 1.0 by Fenlania\n");
			if(showUsage == false)
			{
				try
				{
					Command[] commands = CommandFactory.GetCommands(args);
					foreach (Command command in commands)
					{
						command.Execute();
					}
				}
				catch(Exception eX)
				{
					// An exception from parsing or from any command ends the run, so commands
					// after the failing one are not executed.
					feedback(eX.Message);
					showUsage = true;
				}
			}
			if(showUsage)
			{
				feedback("-bsa:<filename>      name of BSA arhive to process");
				feedback("                     (required)");
				feedback("-basedir:<path>      relative or absolute path for extracted files");
				feedback("                     (defaults to .\\BSA if not specified)");
				feedback("-extract:<filename>  full path\\filename or just the filename");
				feedback("                     of file to extract from archive");
				feedback("-listfiles           list all files in the archive");
			}
		}


		/// <summary>
		/// Writes the file entry table and the second info table as tab-separated hexadecimal
		/// lines, one per file followed by its name, into two text files named after the archive in
		/// the current directory; it reads bsaHeader, so LoadBsa must have run first.
		/// </summary>
		private static void dumpFileTables()
		{
			feedback("Writing fileinfo...");
			StreamWriter sw = File.CreateText(Path.GetFileNameWithoutExtension(bsaFilename) + "_fileentries.txt");
			StreamWriter sw2 = File.CreateText(Path.GetFileNameWithoutExtension(bsaFilename) + "_fileinfo2.txt");
			for(int i=0; i<bsaHeader.FileCount; ++i)
			{
				sw.WriteLine("{0:X8}\t{1:X8}\t{2}",
					bsaHeader.fileEntries[i].FileSize,
					bsaHeader.fileEntries[i].FileOffset,
					bsaHeader.fileNames[i]);

				sw2.WriteLine("{0:X8}\t{1:X8}\t{2}",
					bsaHeader.fileInfo2[i].info1,
					bsaHeader.fileInfo2[i].info2,
					bsaHeader.fileNames[i]);

			}
			sw.Close();
			sw2.Close();
			feedback("Done.");
		}

		private class CommandFactory
		{
			/// <summary>
			/// Builds the run list in three passes: Initialize is always added first and reads -bsa
			/// and -basedir itself, each argument then maps to at most one command, and finally any
			/// missing prerequisite is added before sorting. For example, -bsa:a.bsa -listfiles
			/// yields Initialize, LoadBsa and ListFiles, while -listfiles alone fails because
			/// Initialize throws without -bsa.
			/// </summary>
			static public Command[] GetCommands(string[] commandArgs)
			{
				if (commandArgs.Length == 0)
					throw new ArgumentException("Must have...gasph...arguments!");
				Hashtable commandsUsed = new Hashtable();
				
				ArrayList commands = new ArrayList();
				Initialize initialize = new Initialize(commandArgs);
				commands.Add(initialize);
				commandsUsed.Add(initialize.GetType(), initialize);
				for (int i=0;i<commandArgs.Length;++i)
				{
					// Splits at the first colon only, so a value may itself contain colons, such
					// as a drive-qualified path.
					string[] splitArgument = commandArgs[i].Split(":".ToCharArray(), 2);
					if ((splitArgument.Length < 1) ||
						(splitArgument.Length > 2))
					{
						throw new ApplicationException("Invalid commandline parameter : " + commandArgs[i]);
					}
					
					// Unrecognised switches give null and are dropped; this includes -basedir,
					// which Initialize has already read.
					Command command = GetCommand(splitArgument);
					if (command != null)
					{
						Type commandType = command.GetType();
						// Only the first instance of each type is recorded for prerequisite
						// checks, but every instance is kept, so repeated -extract arguments all
						// run.
						if (commandsUsed.ContainsKey(commandType) == false)
							commandsUsed.Add(commandType, command);
						commands.Add(command);
					}
				}

				// A prerequisite appended here is executed like any other command. For example,
				// when -bsa names a missing file, GetCommand adds no LoadBsa, so one is appended
				// here and its File.OpenRead reports the missing file.
				for (int i=0;i<commands.Count; ++i)
				{
					Command command = (Command)commands[i];
					Command requiredCommand = command.RequiresCommand;
					if (requiredCommand != null)
					{
						Type requiredCommandType = requiredCommand.GetType();
						if (commandsUsed.ContainsKey(requiredCommandType) == false)
						{
							commandsUsed.Add(requiredCommandType, requiredCommand);
							commands.Add(requiredCommand);
						}
					}
				}
				
				// CompareTo ranks Initialize first and LoadBsa second; ArrayList.Sort is not
				// stable, so equally ranked commands such as several extractions may run in any
				// order.
				commands.Sort();
				return (Command[])commands.ToArray(typeof(Command));
				
			}

			/// <summary>
			/// cmd[0] is the switch and cmd[1], when present, is its value; secondCmdArg stays
			/// empty for bare switches.
			/// </summary>
			private static Command GetCommand(string[]cmd)
			{
				string firstCmdArg = cmd[0];
				string secondCmdArg = string.Empty;
				if (cmd.Length > 1)
					secondCmdArg = cmd[1];
						
				switch(firstCmdArg)
				{
						
					case "-extract":
						return new ExtractFile(secondCmdArg);
					case "-listfiles":
						return new ListFiles();
					case "-extractall":
						return new ExtractAll();
					case "-bsa":
						if(File.Exists(secondCmdArg) == false)
							return null;
						return new LoadBsa();
				}
				return null;
			}
		}

		private abstract class Command : IComparable
		{
			/// <summary>
			/// Returns a fresh instance whose type names the command that must also run;
			/// GetCommands compares it by type and appends it only when no command of that type is
			/// present.
			/// </summary>
			public virtual Command RequiresCommand
			{
				get{return null;}
			}
			public abstract void Execute();
			public abstract int CompareTo(object obj);
		}

		/// <summary>
		/// Sets important Global variables
		/// </summary>
		private class Initialize : Command
		{
			private string mBaseDir = string.Empty;
			private string mBsaFile = string.Empty;
			/// <summary>
			/// Instances from this constructor serve LoadBsa's prerequisite and ordering checks;
			/// GetCommands always adds the parsed Initialize first, so one of these is never
			/// appended or executed.
			/// </summary>
			public Initialize()
			{
			}

			public Initialize(string[] commandArgs)
			{
				// The default base directory is BSA under the current directory; the trailing
				// separator lets ExtractFile append a stored path directly and makes its prefix
				// check match whole directory names.
				mBaseDir = Path.GetFullPath("BSA") + Path.DirectorySeparatorChar;
				for (int i=0;i<commandArgs.Length;++i)
				{
					string[] splitArgument = commandArgs[i].Split(":".ToCharArray(), 2);
					if ((splitArgument.Length < 1) ||
						(splitArgument.Length > 2))
					{
						throw new ApplicationException("Invalid commandline parameter : " + commandArgs[i]);
					}
					switch(splitArgument[0])
					{
						case "-bsa":
							mBsaFile = splitArgument[1];
							break;
						case "-basedir":
							mBaseDir = Path.GetFullPath(splitArgument[1]) + Path.DirectorySeparatorChar;
							break;
					}
				}

				// A missing -bsa stops parsing here, before any other command is created.
				if(mBsaFile == string.Empty) 
					throw new ApplicationException("The -bsa argument is required");
			}

			public override void Execute()
			{
				Global.baseDir = this.mBaseDir;
				Global.bsaFilename = this.mBsaFile;
			}

			/// <summary>
			/// Ranks Initialize below every other command so that it sorts first.
			/// </summary>
			public override int CompareTo(object obj)
			{
				if(obj is Initialize)
					return 0;
				if(obj is Command)
					return -1;
				return 0;
			}

			public static bool IsRequired(Command obj)
			{
				return false;
			}
		}

		private class LoadBsa : Command
		{
			public LoadBsa()
			{
			}

			public override Command RequiresCommand
			{
				get{return new Initialize();}
			}

			public override void Execute()
			{
				// Reads the archive from front to back without seeking: a 12-byte header of
				// signature, HeaderSize and FileCount, then FileCount size/offset pairs, FileCount
				// name offsets, the name table and FileCount info pairs, after which file data
				// begins.
				bsaHeader = new BSAHeader();

				feedback("Reading {0}...", bsaFilename);
				bsaFile = File.OpenRead(bsaFilename);
				bsaFileReader = new BinaryReader(bsaFile, System.Text.Encoding.UTF8);

				feedback("\tSignature/Header");
				if(bsaFileReader.ReadUInt32() != 256)
					throw new ApplicationException(bsaFilename + " is not a recognized BSA file");
				bsaHeader.HeaderSize = bsaFileReader.ReadUInt32();

				feedback("\tFileentry table");
				bsaHeader.FileCount = bsaFileReader.ReadUInt32();
				bsaHeader.fileEntries = new BSAFileEntry[bsaHeader.FileCount];
				bsaHeader.fileInfo2 = new BSAFileInfo[bsaHeader.FileCount];
				bsaHeader.fileNames = new string[bsaHeader.FileCount];

				for(int i=0; i<bsaHeader.FileCount; ++i)
				{
					bsaHeader.fileEntries[i].FileSize = bsaFileReader.ReadUInt32();
					// Stored offsets are relative to the data area and become absolute here.
					// Example: FileCount 2 and HeaderSize 40 give FileDataOffset 52 + 2*8 = 68, so
					// a stored 0 becomes 68.
					bsaHeader.fileEntries[i].FileOffset = bsaFileReader.ReadUInt32() + bsaHeader.FileDataOffset;
				}

				feedback("\tNametable index");
				uint[] filenameOffsets = new uint[bsaHeader.FileCount+1];
				for(int i=0; i<bsaHeader.FileCount; ++i)
				{
					filenameOffsets[i] = bsaFileReader.ReadUInt32();
				}
				// This sentinel equals the name table length, so the last name's length is
				// computed like the others; with FileCount 2 and HeaderSize 40 the table spans 36
				// to 52, giving 16.
				filenameOffsets[bsaHeader.FileCount] = bsaHeader.FilenameTableAbsoluteEnd 
													- bsaHeader.FilenameTableAbsoluteStart; 
					
				feedback("\tNametable");
				for(int i=0; i<bsaHeader.FileCount;++i)
				{
					// Each name's length is the gap to the next offset, so names must be stored in
					// offset order; for example, offsets 0 and 7 with sentinel 16 give lengths 7
					// and 9.
					int length = (int) (filenameOffsets[i+1] - filenameOffsets[i]);
					byte[] tempBytes = bsaFileReader.ReadBytes(length);
					// The last byte of each slot is excluded from the decoded name.
					bsaHeader.fileNames[i] = System.Text.Encoding.UTF8.GetString(tempBytes, 0, tempBytes.Length-1);
				}
					
				feedback("\tFileinfo table 2");
				for(int i=0;i<bsaHeader.FileCount;++i)
				{
					bsaHeader.fileInfo2[i].info1 = bsaFileReader.ReadUInt32();
					bsaHeader.fileInfo2[i].info2 = bsaFileReader.ReadUInt32();
				}


				feedback("Done.");
				feedback(bsaHeader.ToString());

				// build a list of filenames with offset + filesize information
				bsaFiles = new Hashtable((int)bsaHeader.FileCount);
				bsaFilenameToBSAFile = new Hashtable((int)bsaHeader.FileCount);
				for(uint i=0; i<bsaHeader.FileCount; ++i)
				{
					BSAFile file = new BSAFile(bsaHeader.fileNames[i], bsaHeader.fileEntries[i],
						bsaHeader.fileInfo2[i]);
					// Hashtable.Add throws on a duplicate stored path, which aborts the load.
					bsaFiles.Add(file.Filename, file);
					// Backslashes become the platform separator so that Path.GetFileName finds the
					// bare name on any OS; on a name collision the earlier entry is kept.
					string filename = Path.GetFileName(file.Filename.Replace('\\', Path.DirectorySeparatorChar));
					if(!bsaFilenameToBSAFile.ContainsKey(filename))
						bsaFilenameToBSAFile.Add(filename, file);
				}
			}
				
			/// <summary>
			/// Ranks after Initialize and, by delegating to Initialize's ranking, before every
			/// other command.
			/// </summary>
			public override int CompareTo(object obj)
			{
				if(obj is Initialize)
					return 1;
				if(obj is LoadBsa) return 0;
				if(obj is Command)
				{
					Initialize initialize = new Initialize();
					return initialize.CompareTo(obj);
				}
						
				return 0;
			}
		}

		private class ExtractFile : Command
		{
			private string mFilename;

			/// <summary>
			/// The filename may be a bare name or a full stored path; Execute tries both lookups.
			/// </summary>
			public ExtractFile(string filename)
			{
				mFilename = filename;
			}

			public override Command RequiresCommand
			{
				get{return new LoadBsa();}
			}
				
			public override void Execute()
			{
				BSAFile file = null;

				feedback("Extracting " + mFilename);
				// The bare-name lookup comes first, so -extract:a.txt finds the first archive
				// entry named a.txt in any folder; the full-path map is the fallback.
				file = bsaFilenameToBSAFile[mFilename] as BSAFile;
				
				if(file == null) file = bsaFiles[mFilename] as BSAFile;
				
				if(file == null) throw new ApplicationException(mFilename + " could not be found in the archive");

				// Joins baseDir with the stored path and resolves it; the prefix check then
				// rejects entries whose resolved location, for example through .. segments, falls
				// outside baseDir.
				string outputfilename = Path.GetFullPath(baseDir + file.Filename.Replace('\\', Path.DirectorySeparatorChar));
				if(outputfilename.StartsWith(Path.GetFullPath(baseDir), StringComparison.Ordinal) == false)
					throw new ApplicationException(file.Filename + " would be extracted outside " + baseDir);
				if(File.Exists(outputfilename))
				{
					// Declining returns without writing anything, and later extractions still run.
					if(inputYesNo(outputfilename + " exists. Overwrite?") == false) return;
				}

				Directory.CreateDirectory(Path.GetDirectoryName(outputfilename));

				// Goto file data
				bsaFileReader.BaseStream.Seek(file.FileOffset, SeekOrigin.Begin);
				FileStream outputFile = File.Create(outputfilename);
				BinaryWriter outputStream = new BinaryWriter(outputFile);
				// Reads through the shared reader at the position set by the Seek above; ReadBytes
				// returns fewer bytes if the archive ends early, and only those bytes are written.
				byte[] filedata = bsaFileReader.ReadBytes((int)file.FileSize);

				// Write out
				outputStream.Write(filedata);

				// Finish
				outputStream.Close();
			}

			/// <summary>
			/// Sorts after LoadBsa; against Initialize it delegates to LoadBsa's ranking, which
			/// returns 1.
			/// </summary>
			public override int CompareTo(object obj)
			{
				if(obj is LoadBsa) return 1;
				if(obj is ExtractFile) return 0;
				if(obj is Command)
				{
					LoadBsa loadBsa = new LoadBsa();
					return loadBsa.CompareTo(obj);
				}
					
				return 0;

			}
		}

		private class ListFiles : Command
		{
			public ListFiles()
			{}

			public override void Execute()
			{
				feedback("Files in " + bsaFilename);

				for(int i = 0; i<bsaHeader.FileCount; ++i)
				{
					feedback("\t{0}", bsaHeader.fileNames[i]);
				}
			}

			public override Command RequiresCommand
			{
				get{return new LoadBsa();}
			}
				
			/// <summary>
			/// Ranks after LoadBsa in the same way as ExtractFile.
			/// </summary>
			public override int CompareTo(object obj)
			{
				if(obj is LoadBsa) return 1;
				if(obj is ListFiles) return 0;
				if(obj is Command)
				{
					LoadBsa loadBsa = new LoadBsa();
					return loadBsa.CompareTo(obj);
				}
					
				return 0;
			}

		}

		private class ExtractAll : Command
		{
			public ExtractAll()
			{
			}

			public override void Execute()
			{
				// Extracts each file by its full stored path through the same checks and overwrite
				// prompt as -extract; an exception on one file stops the remaining files and
				// commands.
				for(uint i=0; i<bsaHeader.FileCount; ++i)
				{
					ExtractFile extractFile = new ExtractFile(bsaHeader.fileNames[i]);
					extractFile.Execute();
				}
			}

			public override Command RequiresCommand
			{
				get{return new LoadBsa();}
			}
				
			public override int CompareTo(object obj)
			{
				if(obj is LoadBsa) return 1;
				if(obj is ExtractAll) return 0;
				if(obj is Command)
				{
					LoadBsa loadBsa = new LoadBsa();
					return loadBsa.CompareTo(obj);
				}
				return 0;
			}
		}

		/// <summary>
		/// Only an answer beginning with y or Y counts as yes; an empty line or end of input (null)
		/// counts as no.
		/// </summary>
		private static bool inputYesNo(string message)
		{
			Console.Write(message + " [y/n]:");
			string line = Console.In.ReadLine();
			char result = string.IsNullOrEmpty(line) ? '\0' : line[0];
			if(result == 'y' || result == 'Y') return true;
			return false;
		}

		private static void feedback(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// Formats the message with arg using composite formatting, such as {0} placeholders.
		/// </summary>
		private static void feedback(string message, params object[] arg)
		{
			Console.WriteLine(message, arg);
		}
	}
}
