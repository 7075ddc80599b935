/*
 * Takes a snapshot of the running processes and the modules each has loaded, optionally keeping
 * only modules whose path lies under a given folder, and saves the result as XML. Main parses the
 * options, fills the static ProcessModules list through GetProcessInformation, then serializes
 * that list with WriteProcessInfoToXML. Both helpers rely on Main having created the list first.
 * The program returns 1 on bad arguments or a failed save, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml.Linq;
using CommandLine;
using CommandLine.Text;
using System.IO;

namespace GenProcessModuleInfo
{
   class ProcessInfo
   {
      public string Name { get; set; }
      public int Id { get; set; }
      public string FilePath { get; set; }
   }

   class ModuleInfo
   {
      public string Name { get; set; }
      public string FilePath { get; set; }

      public ModuleInfo(string name, string filePath)
      {
         Name = name;
         FilePath = filePath;
      }
   }

   class ProcessModuleInfo
   {
      public ProcessInfo ProcInfo { get; set; }
      public List<ModuleInfo> ModInfo { get; set; }

      /// <summary>
      /// Reading MainModule can throw for processes this program may not inspect; the exception
      /// reaches the try block in GetProcessInformation, which then skips that process.
      /// </summary>
      public ProcessModuleInfo(Process p)
      {
         ProcInfo = new ProcessInfo();
         ProcInfo.Id = p.Id;
         ProcInfo.Name = p.MainModule.ModuleName;
         ProcInfo.FilePath = p.MainModule.FileName;

         // Starts empty; GetProcessInformation adds only the modules that pass its folder filter.
         ModInfo = new List<ModuleInfo>();
      }
   }

   class Options
   {
      [Option('f', "folder",  Required = false, HelpText = "Binary folder")]
      public string BinFolder { get; set; }

      [Option('o', "output", Required = true, HelpText = "Output file name.")]
      public string OutFile { get; set; }

      [ParserState]
      public IParserState LastParserState { get; set; }

      [HelpOption]
      public string GetUsage()
      {
         return HelpText.AutoBuild(this, (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current), false);
      }
   }

   class ProcessStateInfo
   {
      /// <summary>
      /// Null until Main assigns it, so GetProcessInformation and WriteProcessInfoToXML must only
      /// run after that assignment.
      /// </summary>
      public static List<ProcessModuleInfo> ProcessModules { get; set; }     

      static int Main(string[] args)
      {
         Options opt = new Options();
         // Fails when required options are missing, for example when no -o output file is given;
         // usage is printed and the program exits with 1.
         if (!Parser.Default.ParseArguments(args, opt))
         {
            Console.WriteLine(opt.GetUsage());
            Console.WriteLine("Exit Code: 1");
            return 1;
         }

         Console.WriteLine("The following are the command line arguments passed");
         Console.WriteLine("Output File: [{0}]", opt.OutFile);
         if (string.IsNullOrEmpty(opt.BinFolder))
         {
            Console.WriteLine("Modules from all the folders will be listed");
         }
         else
         {
            Console.WriteLine("Binary module folder: [{0}]", opt.BinFolder);
         }
         
         ProcessModules = new List<ProcessModuleInfo>();

         GetProcessInformation(opt.BinFolder);        

         if (!WriteProcessInfoToXML(opt.OutFile))
         {
            Console.WriteLine("Exit Code: 1");
            return 1;
         }
         Console.WriteLine("Exit Code: 0");
         return 0;
      }

      /// <summary>
      /// Walks every process, builds a ProcessModuleInfo for it and keeps it only if at least one
      /// module passed the filter; an empty or null binFolder keeps all modules.
      /// </summary>
      private static void GetProcessInformation(string binFolder)
      {
         foreach (Process p in Process.GetProcesses())
         {
            try
            {
               // A trailing separator stops a prefix match on sibling folders: "C:\bin" becomes
               // "C:\bin\", so "C:\binaries\x.dll" no longer matches. After the first pass the
               // value already ends with the separator, so nothing more is appended.
               if (!string.IsNullOrEmpty(binFolder))
               {
                  if (!binFolder.EndsWith(Path.DirectorySeparatorChar))
                  {
                     binFolder += Path.DirectorySeparatorChar;
                  }
               }
               // Level 1: Processes
               ProcessModuleInfo procMod = new ProcessModuleInfo(p);

               foreach (ProcessModule m in p.Modules)
               {
                  // Level 2: Modules
                  if ( (string.IsNullOrEmpty(binFolder)) || (m.FileName.ToLower().StartsWith(binFolder.ToLower()) ) ) // Limit the search scope
                  { 
                     procMod.ModInfo.Add(new ModuleInfo(m.ModuleName, m.FileName));
                  }
               }

               if (procMod.ModInfo.Count > 0)
               {
                  ProcessModules.Add(procMod);
               }
            }
            catch (Exception ex)
            {
              Console.WriteLine("Failed to access process information for process {0}. Exception {1}", p.ProcessName, ex.Message);
            }

         }
      }

      public static bool WriteProcessInfoToXML(string outFile)
      {
         try
         {
            // A bare file name gives an empty directory name, so the file is written to the
            // current directory and nothing is created.
            string directoryName = Path.GetDirectoryName(outFile);
            if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
            {
               Directory.CreateDirectory(directoryName);
            }

            // Produces one Process element per kept process, with Name, ID and FilePath
            // attributes, and a child Module element for each of its modules.
            XElement processesInfo =
               new XElement("Processes",
                  from procMod in ProcessModules
                  select new XElement("Process",
                           new XAttribute("Name", procMod.ProcInfo.Name),
                           new XAttribute("ID", procMod.ProcInfo.Id),
                           new XAttribute("FilePath", procMod.ProcInfo.FilePath),
                           from m in procMod.ModInfo
                           select new XElement("Module",
                              new XAttribute("Name", m.Name),
                              new XAttribute("FilePath", m.FilePath))));

            processesInfo.Save(outFile);

            Console.WriteLine("Successfully saved process information to file {0}", outFile);
         }
         catch (Exception ex)
         {
            Console.WriteLine("Failed to save process information to output file {0}. Error: {1}", outFile, ex.Message);
            // False makes Main exit with code 1.
            return false;
         }

         return true;
      }
   }
}
