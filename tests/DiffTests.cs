/*
 * Tests the diff library through real files. Each test writes a fixed XSL, a manifest of topics
 * and some documents to a fresh temp folder, then runs the diff. It then checks either the HTML
 * report or the debug files left in the shared temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DiffLibrary;
using Xunit;

namespace DiffLibrary.Tests
{
    // One class, so that the tests run one after another: the library writes its debug files to the temp folder.
    public class DiffTests
    {
        /// <summary>
        /// Emits one id element inside topic for the id attribute of a root xanx element; a root of
        /// any other name yields an empty topic.
        /// </summary>
        const string Xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
            + "<xsl:template match='/'><topic><xsl:for-each select='xanx/@id'><id><xsl:value-of select='.'/></id></xsl:for-each></topic></xsl:template>"
            + "</xsl:stylesheet>";

        // Writes the XSL, the manifest's xanx elements and the docs to a new folder, then runs the diff on them
        static Diff Run(string manifestXanxs, params string[] docs)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "FileInfo.xsl"), Xsl);
            File.WriteAllText(Path.Combine(dir, "xgen.xml"), "<xanxs>" + manifestXanxs + "</xanxs>");
            List<string> paths = new List<string>();
            for (int i = 0; i < docs.Length; i++) {
                paths.Add(Path.Combine(dir, "doc" + i + ".xml"));
                File.WriteAllText(paths[i], docs[i]);
            }
            Diff diff = new Diff();
            Assert.True(diff.DifferenceDocs(paths, Path.Combine(dir, "xgen.xml"), Path.Combine(dir, "FileInfo.xsl")));
            return diff;
        }

        /// <summary>
        /// With null syntax the topic holds only a title, so it has no syntax to compare.
        /// </summary>
        static string Topic(string id, string syntax)
        {
            return "<xanx id='" + id + "'>" + (syntax == null ? "<title>About</title>" : "<syntax><code>" + syntax + "</code></syntax>") + "</xanx>";
        }

        [Fact]
        public void ReportListsTopicsToAddAndToDelete()
        {
            // M:Lib.Calc.Add is only in the manifest and M:Lib.Calc.Old only in the docs, so each
            // should land on one list. N:Lib (title only) and the unprefixed Lib.About should
            // appear nowhere. The docs' M:Lib.Box``1.Put.{``0} must match the manifest's
            // M:Lib.Box`1.Put{`0}.
            string report = Run(Topic("T:Lib.Calc", "class Calc") + Topic("M:Lib.Calc.Add", "Add()")
                    + Topic("N:Lib", null) + Topic("M:Lib.Box`1.Put{`0}", "Put()"),
                Topic("T:Lib.Calc", "class <a href='T:Lib.Calc'>Calc</a>"), Topic("M:Lib.Calc.Old", "Old()"),
                Topic("Lib.About", null), Topic("M:Lib.Box``1.Put.{``0}", "Put()")).GetHTMLDiffResults();

            string toAdd = report.Substring(0, report.IndexOf("Files That Must Be Deleted"));
            string toDelete = report.Substring(toAdd.Length);
            Assert.Contains("<h3>Total # To Add: 1</h3><ul><li>M:Lib.Calc.Add</li></ul>", toAdd);
            Assert.Contains("<h3>Total # To Delete: 1</h3><ul><li>M:Lib.Calc.Old</li></ul>", toDelete);
            Assert.DoesNotContain("N:Lib", report);
            Assert.DoesNotContain("Lib.About", report);
            Assert.DoesNotContain("Box", report);
            // T:Lib.Calc differs only by a link inside its syntax, and the changed section is
            // still expected to be empty.
            Assert.EndsWith("<h2>Changed Files</h2></body></html>", report);
        }

        [Fact]
        public void DocWithoutIdThrows()
        {
            // Assert.Throws accepts exactly Exception, not a subtype, and the message must end
            // with the failing document's path.
            Exception e = Assert.Throws<Exception>(() => Run("", "<xanx><syntax/></xanx>"));
            Assert.StartsWith("File found without an id! File: ", e.Message);
            Assert.EndsWith("doc0.xml", e.Message);
        }

        [Fact]
        public void DebugFilesHoldSortedIdsAndCleanedSyntax()
        {
            // M:Lib.Calc.Old has syntax in the docs only
            Run(Topic("M:Lib.Calc.Add", "int <m><attrs><params/></attrs>int a</m>") + Topic("T:Lib.Calc", "class Calc") + Topic("M:Lib.Calc.Old", null),
                Topic("M:Lib.Calc.Add", "int <m>int a</m>"), Topic("M:Lib.Box``1.Put.{``0}", "Put()"), Topic("T:Lib.Calc", "class Calc"), Topic("M:Lib.Calc.Old", "Old()"));

            string temp = Path.GetTempPath();
            // The order follows the part after the prefix, Lib.Box, Lib.Calc, Lib.Calc.Add,
            // Lib.Calc.Old, not the order of the documents, and the Box id is already in its
            // manifest form.
            Assert.Equal(new[] { "M:Lib.Box`1.Put{`0}", "T:Lib.Calc", "M:Lib.Calc.Add", "M:Lib.Calc.Old" }, File.ReadAllLines(Path.Combine(temp, "FromDocs.txt")));
            // M:Lib.Calc.Old is absent because its manifest entry has a title instead of syntax.
            Assert.Equal(new[] { "T:Lib.Calc", "M:Lib.Calc.Add" }, File.ReadAllLines(Path.Combine(temp, "FromXGen.txt")));
            string docsSyntax = File.ReadAllText(Path.Combine(temp, "FromDocsParams.xml"));
            string xgenSyntax = File.ReadAllText(Path.Combine(temp, "FromXGenParams.xml"));
            Assert.Contains("<m>", docsSyntax);
            Assert.Contains("<params>", xgenSyntax);
            // Both params files keep element markup such as m and params but drop text such as
            // int.
            Assert.DoesNotContain("int", docsSyntax + xgenSyntax);
        }

        [Fact]
        public void ReportListsChangedParamsAndReturnValues()
        {
            string report = Run(Topic("M:Lib.P", "<m><attrs><params/></attrs>int a</m>") + Topic("M:Lib.R", "<return><attrs><const/></attrs>int</return>")
                    + Topic("M:Lib.T", "<return>long</return><m>long <a href='y'>b</a></m>"),
                Topic("M:Lib.P", "<m>int a</m>"), Topic("M:Lib.R", "<return>int</return>"),
                Topic("M:Lib.T", "<return>int</return><m>int <a href='x'>a</a></m>")).GetHTMLDiffResults();

            string changed = report.Substring(report.IndexOf("<h2>Changed Files</h2>"));
            // The docs side shows under "are" and the manifest side under "should be", both
            // escaped with their text stripped.
            Assert.Contains("<h3>M:Lib.P</h3><P>Params are:</P><P>&lt;m&gt;&lt;/m&gt;</P>"
                + "<P>Params should be:</P><P>&lt;m&gt;&lt;attrs&gt;&lt;params /&gt;&lt;/attrs&gt;&lt;/m&gt;</P>", changed);
            Assert.Contains("<h3>M:Lib.R</h3><P>Return value is:</P><P>&lt;return&gt;&lt;/return&gt;</P>"
                + "<P>Return value should be:</P><P>&lt;return&gt;&lt;attrs&gt;&lt;const /&gt;&lt;/attrs&gt;&lt;/return&gt;</P>", changed);
            // M:Lib.T differs only in text and link targets, not in markup, so it stays off the
            // changed list.
            Assert.DoesNotContain("M:Lib.T", changed);
        }
    }
}
