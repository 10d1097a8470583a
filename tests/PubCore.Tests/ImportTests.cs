/*
 * Tests of importer handling and file-system helpers. One test runs PubCore.exe with -impinfo and
 * inspects the application-data folder it seeds. The other tests call Manager,
 * FileAndDirectoryMaintenance and CleaningUp directly. They cover importer selection by extension
 * and licence, the reasons a result path is rejected, and the removal of leftover temporary
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

using pellenix.import;
using pellenix.system;

namespace PubCore.Tests
{
    /// <summary>
    /// Importer lists and selection, path checks and temporary folders
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// Two importers: id 1 reads ".3D"; id 7 reads two extensions, separated by ';'.
        /// </summary>
        const String Importers = "<ai:importers xmlns:ai=\"http://www.pellenix.com/namespaces/importers\">"
                               + "<ai:importer id=\"1\" name=\"TDG\" build=\"4.1\" clsid=\"{e5b0ae01-db6f-4e8f-9644-6412eded4057}\" extensions=\".3D\" />"
                               + "<ai:importer id=\"7\" name=\"ABC\" build=\"2.0\" clsid=\"{5a0e3bb2-0c1e-4f3e-9d7c-1b2a3c4d5e6f}\" extensions=\".abc;.abz\" />"
                               + "</ai:importers>";

        [Fact]
        public void ImportersFileGivenByArgumentIsLoadedAndSeedsTheApplicationData()
        {
            PubCoreRun run = new PubCoreRun();

            run.Run("-impinfo", run.Write("my.importers", Importers), "-job", run.WriteJob(), "-res", "result.xml");

            // The application data lands under XDG_CONFIG_HOME, which PubCoreRun sets to the run
            // folder's .config.
            String appData = run.Combine(".config/Pellenix/PubCore");
            // Single() also asserts that exactly one file matches the wildcard.
            XDocument available = XDocument.Load(Directory.GetFiles(appData, "availableImporterInfo*.xml").Single());
            // The stored list must equal the one passed with -impinfo, element for element.
            Assert.True(XNode.DeepEquals(XDocument.Parse(Importers).Root, available.Root));
            Assert.Equal("importers", XDocument.Load(Path.Combine(appData, "PubCore.options")).Root.Name.LocalName);
            Assert.DoesNotContain(run.Events(), e => e.Value.Contains("Could not locate"));
        }

        [Fact]
        public void ImporterIsSelectedByTheExtensionAmongTheLicensedOnes()
        {
            XDocument importers = XDocument.Parse(Importers);
            Int32 id;
            String name, build;

            // The list is given first and the id list is empty. With an empty id list every
            // importer can be selected, whereas { 1 } below makes importer 7 unlicensed.
            Manager manager = new Manager(importers, null, null, new List<Int32>());
            // "part.ABZ" matches ".abz", so the extension is expected to match regardless of case.
            Assert.Equal(new Guid("5a0e3bb2-0c1e-4f3e-9d7c-1b2a3c4d5e6f"), manager.SelectImporterByFilename("part.ABZ", out id, out name, out build));
            Assert.Equal(new object[] { 7, "ABC", "2.0" }, new object[] { id, name, build });

            // With no match the call returns Guid.Empty and records the reason in ErrorMessages.
            Assert.Equal(Guid.Empty, manager.SelectImporterByFilename("part.xyz", out id, out name, out build));
            Assert.Contains("No installed importer reads '.xyz' files", manager.ErrorMessages);

            manager = new Manager(importers, null, null, new List<Int32> { 1 });
            Assert.Equal(Guid.Empty, manager.SelectImporterByFilename("part.abc", out id, out name, out build));
            Assert.Contains("Importer ABC is not licensed", manager.ErrorMessages);

            // The same list given in the second position is not used for selection.
            // CheckAvailableImporter still finds importer 7 for ".abc".
            manager = new Manager(null, importers, null, null);
            Assert.Equal(Guid.Empty, manager.SelectImporterByFilename("part.abc", out id, out name, out build));
            Assert.NotEmpty(manager.ErrorMessages);
            ImporterDescriptor available;
            Assert.True(manager.CheckAvailableImporter("part.abc", out available));
            Assert.Equal(7, available.Id);
        }

        [Fact]
        public void PathCheckTellsWhyAFileCannotBeWritten()
        {
            PubCoreRun files = new PubCoreRun();
            String file = files.Write("locked.xml", "<r/>");
            String message;
            CheckPathResult result;

            // The folder "new" does not exist yet; the path still passes, so the missing folder is
            // accepted.
            Assert.True(FileAndDirectoryMaintenance.CheckPathIsValid(files.Combine("new/result.xml"), out message, out result));
            // The folder would have to be created beneath an existing file, which gives
            // FAIL_CREATE_DIR.
            Assert.False(FileAndDirectoryMaintenance.CheckPathIsValid(Path.Combine(file, "sub", "result.xml"), out message, out result));
            Assert.Equal(CheckPathResult.FAIL_CREATE_DIR, result);
            // An empty path is reported as FAIL_UNC_PATH.
            Assert.False(FileAndDirectoryMaintenance.CheckPathIsValid(String.Empty, out message, out result));
            Assert.Equal(CheckPathResult.FAIL_UNC_PATH, result);
            // FileShare.None keeps the file open exclusively for the check below, which gives
            // FAIL_FILE_LOCKED.
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(FileAndDirectoryMaintenance.CheckPathIsValid(file, out message, out result));
                Assert.Equal(CheckPathResult.FAIL_FILE_LOCKED, result);
            }
        }

        [Fact]
        public void PreviousWorkingFoldersAreRemovedUnlessTheirAnchorIsHeld()
        {
            // A unique parent folder under the temp path keeps this test apart from other runs.
            String folderName = "pubcoretest_" + Guid.NewGuid().ToString("N");
            String left = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), folderName, "pubcore_left")).FullName;
            String running = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), folderName, "pubcore_running")).FullName;
            // Each working folder has a sibling anchor file named after it plus ".needDelete".
            File.WriteAllText(left + ".needDelete", String.Empty);

            // OpenOrCreate creates the running folder's anchor and holds it with no sharing during
            // the cleanup. The assertions expect that folder to be kept, while the unheld folder
            // and its anchor are deleted.
            using (File.Open(running + ".needDelete", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                CleaningUp.RemovePreviousTempFolders(folderName);
            }

            Assert.False(Directory.Exists(left));
            Assert.False(File.Exists(left + ".needDelete"));
            Assert.True(Directory.Exists(running));
        }
    }
}
