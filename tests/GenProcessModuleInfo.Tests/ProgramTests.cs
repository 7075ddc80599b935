/*
 * Runs the program the way a user would, by invoking its entry point in this process with
 * command-line arguments, and then checks the exit code and the XML file it writes. Each test gets
 * a fresh temporary folder, which Dispose deletes with its contents. Because the program runs
 * inside the test process, that process's own ID is expected among the listed Process elements.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Xunit;

namespace GenProcessModuleInfo.Tests
{
   /// <summary>
   /// Runs the program as a user does, through its entry point, and reads the XML it writes.
   /// </summary>
   public class ProgramTests : IDisposable
   {
      private readonly string dir = Directory.CreateTempSubdirectory().FullName;

      public void Dispose()
      {
         Directory.Delete(dir, true);
      }

      private static int Run(params string[] args)
      {
         // The cast to int needs the entry point to return an int exit code, and the arguments go
         // in as a single string array.
         return (int)Assembly.Load("GenProcessModuleInfo").EntryPoint.Invoke(null, new object[] { args });
      }

      [Fact]
      public void BadCommandLineOrHelpPrintsUsageAndReturnsOne()
      {
         StringWriter output = new StringWriter();
         // This redirects console output for the whole process and is not undone afterwards, so
         // later output in the same run also goes to this writer.
         Console.SetOut(output);
         // Passing "-f" without "-o" must give exit code 1 and usage text that names the --output
         // option.
         Assert.Equal(1, Run("-f", dir));
         Assert.Contains("--output", output.ToString());
         Assert.Equal(1, Run("--help"));
      }

      [Fact]
      public void ListsOwnProcessWithModulesIntoNewFolder()
      {
         string outFile = Path.Combine(dir, "new", "out.xml");
         Assert.Equal(0, Run("-o", outFile));
         // Single fails the test if the test process appears zero times or more than once.
         XElement own = XElement.Load(outFile).Elements("Process").Single(p => (int)p.Attribute("ID") == Environment.ProcessId);
         Assert.NotEmpty(own.Elements("Module"));
      }

      [Fact]
      public void FolderListsOnlyModulesInsideIt()
      {
         string runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
         string outFile = Path.Combine(dir, "out.xml");
         Assert.Equal(0, Run("-f", runtimeDir, "-o", outFile));
         XElement processes = XElement.Load(outFile);
         Assert.Contains(processes.Elements("Process"), p => (int)p.Attribute("ID") == Environment.ProcessId);
         // Each Module element must have a FilePath inside the runtime folder, so any module
         // outside it shows that the folder filter was not applied.
         Assert.All(processes.Descendants("Module"), m => Assert.StartsWith(runtimeDir, (string)m.Attribute("FilePath")));

         string emptyDir = Directory.CreateDirectory(Path.Combine(dir, "empty")).FullName;
         Assert.Equal(0, Run("-f", emptyDir, "-o", outFile));
         // A folder that holds no loaded modules must leave the output file with no Process
         // elements, even though the run still returns 0.
         Assert.Empty(XElement.Load(outFile).Elements("Process"));
      }

      [Fact]
      public void FailedSaveReturnsOne()
      {
         string file = Path.Combine(dir, "file");
         File.WriteAllText(file, "");
         // The output path sits under an existing regular file, so that folder cannot be created
         // and the save fails with exit code 1.
         Assert.Equal(1, Run("-o", Path.Combine(file, "out.xml")));
      }
   }
}
