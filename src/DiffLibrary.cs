/*
 * Builds a comparison between a set of XML topic files and a manifest file and renders the result
 * as an HTML report. Diff.DifferenceDocs gets each file's id from an XSL transform, strips text
 * and selected tags from files that have a /xanx/syntax element, and merges them into one xanxs
 * document. It then loads the manifest and hands both documents to CompareManifests.
 * CompareManifests pairs entries by cleaned id through DiffEntry.Compare, which fills a
 * DiffReportItem per pair. It stores the HTML for GetHTMLDiffResults to return, so DifferenceDocs
 * must run first.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using System.IO;

namespace DiffLibrary
{
    /// <summary>
    /// Holds the m and return nodes of one docs entry and its same-id manifest entry, but only for
    /// tags whose serialized XML differed between the two sides.
    /// </summary>
    class DiffReportItem
    {
        /// <summary>
        /// The docs-side entry; Compare sets it to the entry it was called on, and its ID becomes
        /// the heading in GetHTML.
        /// </summary>
        public DiffEntry entry;
        /// <summary>
        /// The docs-side m nodes under syntax, kept only when they differ from the manifest side's.
        /// </summary>
        public List<XmlNode> wrongParams;
        /// <summary>
        /// The manifest-side m nodes, kept or cleared together with wrongParams.
        /// </summary>
        public List<XmlNode> correctParams;
        /// <summary>
        /// The docs-side return nodes, kept or cleared together with correctReturnValue.
        /// </summary>
        public List<XmlNode> wrongReturnValue;
        public List<XmlNode> correctReturnValue;

        public DiffReportItem()
        {
            wrongParams = new List<XmlNode>();
            correctParams = new List<XmlNode>();
            wrongReturnValue = new List<XmlNode>();
            correctReturnValue = new List<XmlNode>();
        }

        /// <summary>
        /// Returns an HTML fragment with no root element: an h3 heading, then labelled P blocks for
        /// each tag kind that differs. When AnyDifferences is false it returns an empty string.
        /// </summary>
        public string GetHTML()
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            if (AnyDifferences()) {
                xmlTextWriter.WriteElementString("h3", entry.ID);

                // The section is shown only when the manifest side had such nodes. The docs-side
                // list may be empty, leaving the "are" heading with nothing under it.
                if (correctParams.Count > 0) {
                    xmlTextWriter.WriteElementString("P", "Params are:");
                    WriteNodes(xmlTextWriter, wrongParams);
                    xmlTextWriter.WriteElementString("P", "Params should be:");
                    WriteNodes(xmlTextWriter, correctParams);
                }

                if (correctReturnValue.Count > 0) {
                    xmlTextWriter.WriteElementString("P", "Return value is:");
                    WriteNodes(xmlTextWriter, wrongReturnValue);
                    xmlTextWriter.WriteElementString("P", "Return value should be:");
                    WriteNodes(xmlTextWriter, correctReturnValue);
                }
            }
            stringWriter.Flush();
            stringWriter.Close();
            return stringWriter.ToString();
        }

        //writes each node's xml as the text of a P, so that it shows in a browser
        private void WriteNodes(XmlTextWriter xmlTextWriter, List<XmlNode> nodes)
        {
            foreach (XmlNode node in nodes) {
                xmlTextWriter.WriteElementString("P", node.OuterXml);
            }
        }

        /// <summary>
        /// Checks only the correct lists. CompareNodes clears both lists together when the two
        /// sides match, so a non-empty correct list means they differed. If the manifest side had
        /// none of a tag, its list stays empty and that tag does not count.
        /// </summary>
        public bool AnyDifferences()
        {
            if (correctParams.Count > 0 || correctReturnValue.Count > 0) {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Wraps one xanx node with its id and a flag telling whether a same-id partner was found.
    /// CompareManifests reads the flag to sort entries into added and deleted.
    /// </summary>
    class DiffEntry
    {
        bool m_Matched;
        XmlNode m_Node;
        string m_ID;
        
        /// <summary>
        /// The node must carry an id attribute, otherwise reading its Value fails. The id is copied
        /// once, so later changes through the ID setter do not touch the node.
        /// </summary>
        public DiffEntry(XmlNode node)
        {
            m_Matched = false;
            m_Node = node;
            m_ID = m_Node.Attributes["id"].Value;
        }

        /// <summary>
        /// Marks both entries as matched and builds a report with this entry as the wrong side and
        /// toCompare as the correct side. It throws when the ids differ, so callers compare ids
        /// first.
        /// </summary>
        public DiffReportItem Compare(DiffEntry toCompare)
        {
            if (this.ID == toCompare.ID) {
                m_Matched = true;
                toCompare.m_Matched = true;
                DiffReportItem compareReport = new DiffReportItem();
                compareReport.entry = this;
                CompareNodes(toCompare, "m", compareReport.wrongParams, compareReport.correctParams);
                CompareNodes(toCompare, "return", compareReport.wrongReturnValue, compareReport.correctReturnValue);
                return compareReport;
            } else {
                throw new Exception("Tried to Compare types with different ids.\nCompare ID 1: " + this.ID + "\nCompare ID 2: " + toCompare.ID);   
            }

        }

        //where this entry's tag nodes in its syntax differ from toCompare's, puts this entry's into wrong and toCompare's into correct
        private void CompareNodes(DiffEntry toCompare, string tag, List<XmlNode> wrong, List<XmlNode> correct)
        {
            // The tag's nodes are gathered from any depth under this node's syntax child, in
            // document order. Their OuterXml is concatenated so each side is compared as one
            // string.
            string wrongXml = "";
            string correctXml = "";
            foreach (XmlNode node in m_Node.SelectNodes("syntax//" + tag)) {
                wrong.Add(node);
                wrongXml += node.OuterXml;
            }
            foreach (XmlNode node in toCompare.m_Node.SelectNodes("syntax//" + tag)) {
                correct.Add(node);
                correctXml += node.OuterXml;
            }
            // Both lists keep every node when the strings differ. For example, if only the second
            // of three m nodes differs, all three from each side are reported.
            if (wrongXml == correctXml) {
                wrong.Clear();
                correct.Clear();
            }
        }

        /// <summary>
        /// The setter lets DoHeuristicCleanup replace the id used for matching and for report text.
        /// </summary>
        public string ID {
            get { return m_ID; }
            set { m_ID = value; }
        }

        /// <summary>
        /// False until Compare involves this entry on either side.
        /// </summary>
        public bool Matched {
            get { return m_Matched; }
        }
        
    }

    /// <summary>
    /// Call DifferenceDocs, then GetHTMLDiffResults. Each run also writes debug files into the
    /// user's temp folder.
    /// </summary>
    public class Diff
    {
        /// <summary>
        /// Null until CompareManifests finishes; it holds the full html/body report.
        /// </summary>
        string m_szHTMLResults;

        public Diff()
        {
            m_szHTMLResults = null;
        }

        /// <summary>
        /// Returns true or throws, for example when a file yields no id. The XsltSettings arguments
        /// enable the XSLT document() function and embedded script, and the resolver resolves the
        /// stylesheet's external references.
        /// </summary>
        public bool DifferenceDocs(List<string> paths, string xgenManifest, string pathToFileInfoXSL)
        {

            //Load up Transform to find File ID
            XsltSettings xsSettings = new XsltSettings(true, true);
            XslCompiledTransform xslTransform = new XslCompiledTransform();
            XmlUrlResolver resolver = new XmlUrlResolver();
            xslTransform.Load(pathToFileInfoXSL, xsSettings, resolver);

            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);

            xmlTextWriter.Formatting = Formatting.Indented;

            xmlTextWriter.WriteStartElement("xanxs");
            //loop thru all the file paths, selecting the ones that have root xanx
            //If inside xanx && NOT of the File infoType then we dont want it in our output because it presumably was stuff that doesnt get into the manifests, such as Conceptuals.
            foreach (string path in paths) {
                XmlDocument doc = new XmlDocument();
                // The id is checked before the root is tested, so every path must yield one, even
                // files that IsRefDoc would skip.
                String ID = GetID(path, xslTransform);
                if (ID == null) {
                    throw new Exception("File found without an id! File: " + path);
                }
                doc.Load(path);
                // Only files whose root is xanx with a syntax child are included. For those, the
                // text nodes and listed tags are stripped before copying.
                if (IsRefDoc(doc)) {
                    StripAllText(doc);
                    xmlTextWriter.WriteStartElement("xanx");
                    xmlTextWriter.WriteAttributeString("id", ID);
                    // Writes the root's children but not the root itself. Any attributes on the
                    // file's own root are dropped, and the transform's id is used instead.
                    doc.SelectSingleNode("xanx").WriteContentTo(xmlTextWriter);
                    xmlTextWriter.WriteEndElement();
                }
            }
            xmlTextWriter.WriteEndElement();

            xmlTextWriter.Close();

            XmlDocument fromDocs = new XmlDocument();
            XmlDocument fromAssembly = new XmlDocument();
            // fromDocs now has the same xanxs/xanx shape that the manifest is read with.
            fromDocs.LoadXml(stringWriter.ToString());
            fromAssembly.Load(xgenManifest);

            //dbg
            WriteDebugDiffManifests(fromDocs, fromAssembly);

            //now got to compare the manifests!
            CompareManifests(fromDocs, fromAssembly);

            return true;
        }

        /// <summary>
        /// Writes the cleaned syntax content of each id found in both documents to
        /// FromDocsParams.xml and FromXGenParams.xml in the temp folder. Each file has a diffs root
        /// and is overwritten on every run.
        /// </summary>
        private void WriteDebugDiffManifests(XmlDocument fromDocs, XmlDocument fromAssembly)
        {
            XmlTextWriter writerDocsCleaned = new XmlTextWriter(Path.Combine(Path.GetTempPath(), "FromDocsParams.xml"), null);
            XmlTextWriter writerXGenCleaned = new XmlTextWriter(Path.Combine(Path.GetTempPath(), "FromXGenParams.xml"), null);

            writerDocsCleaned.Formatting = Formatting.Indented;
            writerXGenCleaned.Formatting = Formatting.Indented;

            writerDocsCleaned.WriteStartElement("diffs");
            writerXGenCleaned.WriteStartElement("diffs");

            XmlNodeList xanxNodesXGen = fromAssembly.SelectNodes("xanxs/xanx");
            foreach (XmlNode XGenXANNode in xanxNodesXGen) {

                //find this node in the fromDocs, write both, this is very hacky and got to redo this once I figure out test runs
                XmlNode docsXANXNode = GetXanxNode(fromDocs, XGenXANNode.Attributes["id"].Value);

                // Manifest entries with no same-id docs entry, or lacking syntax on either side,
                // are left out of both files.
                if (docsXANXNode == null || docsXANXNode.SelectSingleNode("syntax") == null || XGenXANNode.SelectSingleNode("syntax") == null) {
                    continue;
                }

                //hacky code, for debugging replacement that goes on in CompareManifests
                XGenXANNode.Attributes["id"].Value = ReturnHeuristicCleanupString(XGenXANNode.Attributes["id"].Value);
                // This line and the one above rewrite the id attributes inside the loaded
                // documents, not copies. CompareManifests later reads these cleaned ids and cleans
                // them a second time.
                docsXANXNode.Attributes["id"].Value = ReturnHeuristicCleanupString(docsXANXNode.Attributes["id"].Value);

                // Deep clones, so the stripping below leaves the syntax nodes that
                // CompareManifests compares unchanged.
                XmlNode copyNodeDocs = docsXANXNode.SelectSingleNode("syntax").CloneNode(true);
                XmlNode copyNodeXGen = XGenXANNode.SelectSingleNode("syntax").CloneNode(true);

                //we let this get normalized, because we delete any tag / attrib or empty text node recursively, so we can essentially compare the differences
                //between prose, and let things get differentiated.  Make sure to comment this out if you have anything that doesnt go through RecurseChildNodes that you need to diff
                copyNodeDocs.Normalize();
                copyNodeXGen.Normalize();

                //get rid of all "text" between "a" and "/a" tags
                RemoveAllValues(copyNodeDocs);
                // The docs document was already stripped in DifferenceDocs, so for the docs copy
                // this mostly affects nodes added by the value clearing.
                RecurseChildNodes(copyNodeDocs);

                //Doesnt have to go through recurse children node since its based on the InnerXml property
                NukeFinal(copyNodeDocs);


                //and do same thing for Xgen templated stuff
                RemoveAllValues(copyNodeXGen);
                RecurseChildNodes(copyNodeXGen);

                // Writes the syntax element's children without the syntax element itself.
                copyNodeDocs.WriteContentTo(writerDocsCleaned);
                copyNodeXGen.WriteContentTo(writerXGenCleaned);
            }

            writerDocsCleaned.WriteEndElement();
            writerXGenCleaned.WriteEndElement();
            writerDocsCleaned.Close();
            writerXGenCleaned.Close();
        }

        //this is just a tiiiiiny bit inefficient but robust, make sure files are good before comparing
        private void RemoveAllValues(XmlNode node)
        {
            // Post-order walk that sets InnerText to empty on every node with no children.
            // Children are visited first, so the test sees each node after its subtree has been
            // processed.
            foreach (XmlNode childNode in node.ChildNodes) {
                RemoveAllValues(childNode);
            }
            if (!node.HasChildNodes) {
                node.InnerText = "";
            }
        }

        private XmlNode GetXanxNode(XmlDocument xdoc, string canonicalName)
        {
            // Returns the first xanx whose id attribute equals the given text exactly, or null.
            return xdoc.SelectSingleNode("xanxs/xanx[@id='" + canonicalName + "']");
        }

        private void CompareManifests(XmlDocument fromDocs, XmlDocument fromXgen)
        {

            // Docs-side entries are used as loaded. Manifest entries need a syntax child and are
            // stripped by RecurseChildNodes here, so both sides go through the same stripping
            // before comparison.
            List<DiffEntry> onlyInFromDocs = new List<DiffEntry>();
            List<DiffEntry> onlyInFromXGen = new List<DiffEntry>();
            List<DiffReportItem> matches = new List<DiffReportItem>();

            List<DiffEntry> fromDocsEntries = new List<DiffEntry>();
            List<DiffEntry> fromXGenEntries = new List<DiffEntry>();

            List<string> fromXGenList = new List<string>();
            List<string> fromDocsList = new List<string>();

            //grab all nodes, put their id into a list
            XmlNodeList fromDocsNodes = fromDocs.SelectNodes("/xanxs/xanx");
            foreach (XmlNode node in fromDocsNodes) {
                DiffEntry entry = new DiffEntry(node);
                DoHeuristicCleanup(entry);
                fromDocsList.Add(entry.ID);
                fromDocsEntries.Add(entry);
            }

            XmlNodeList fromXgenNodes = fromXgen.SelectNodes("/xanxs/xanx");
            foreach (XmlNode node in fromXgenNodes) {
                // Manifest entries without syntax are left out entirely, so they never show up as
                // files to add.
                if (IsRefXANXNode(node)) {
                    RecurseChildNodes(node);
                    DiffEntry entry = new DiffEntry(node);
                    DoHeuristicCleanup(entry);
                    fromXGenList.Add(entry.ID);
                    fromXGenEntries.Add(entry);
                }

            }

            //sort em
            fromDocsList.Sort(CompareTypeNames);
            // The sorted id lists feed only the FromDocs.txt and FromXGen.txt debug files.
            // Matching below uses the unsorted entry lists.
            fromXGenList.Sort(CompareTypeNames);

            StreamWriter docsWriter = new StreamWriter(Path.Combine(Path.GetTempPath(), "FromDocs.txt"));
            foreach (string entry in fromDocsList) {
                docsWriter.WriteLine(entry);
            }

            docsWriter.Flush();
            docsWriter.Close();

            StreamWriter assemblyWriter = new StreamWriter(Path.Combine(Path.GetTempPath(), "FromXGen.txt"));
            foreach (string entry in fromXGenList) {
                assemblyWriter.WriteLine(entry);
            }
            assemblyWriter.Flush();
            assemblyWriter.Close();

            // Every docs entry is tested against every manifest entry. Duplicate ids therefore
            // produce one comparison per pair, and a report for each pair that differs.
            foreach (DiffEntry entry in fromDocsEntries) {
                foreach (DiffEntry entry2 in fromXGenEntries) {
                    if (entry.ID == entry2.ID) {
                        DiffReportItem item = entry.Compare(entry2);
                        if (item.AnyDifferences()) {
                            matches.Add(item);
                        }
                    }
                }
            }

            // An entry is listed only if no pair involved it. Matched is set even when the pair
            // had no differences.
            foreach (DiffEntry entry in fromDocsEntries) {
                if (entry.Matched == false) {
                    onlyInFromDocs.Add(entry);
                }
            }

            foreach (DiffEntry entry in fromXGenEntries) {
                if (entry.Matched == false) {
                    onlyInFromXGen.Add(entry);
                }
            }

            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            writer.WriteStartElement("html");
            writer.WriteStartElement("body");

            writer.WriteElementString("h2", "Files That Must Be Added");
            // Files only the manifest has are listed as additions, and files only the docs have,
            // below, as deletions.
            writer.WriteElementString("h3", "Total # To Add: " + onlyInFromXGen.Count);
            writer.WriteStartElement("ul");
            foreach (DiffEntry entry in onlyInFromXGen) {
                writer.WriteElementString("li", entry.ID);
            }
            writer.WriteEndElement();

            writer.WriteElementString("h2", "Files That Must Be Deleted");
            writer.WriteElementString("h3", "Total # To Delete: " + onlyInFromDocs.Count);
            writer.WriteStartElement("ul");
            foreach (DiffEntry entry in onlyInFromDocs) {
                writer.WriteElementString("li", entry.ID);
            }
            writer.WriteEndElement();

            writer.WriteElementString("h2", "Changed Files");
            foreach (DiffReportItem similarEntry in matches) {
                // Written raw so the fragment's tags stay markup. The node XML inside it was
                // already escaped as text by GetHTML.
                writer.WriteRaw(similarEntry.GetHTML());
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            stringWriter.Flush();
            stringWriter.Close();
            // Only here does the field leave null.
            m_szHTMLResults = stringWriter.ToString();
        }

        public int CompareTypeNames(string x, string y)
        {
            // Orders ids by the part from the first colon on, colon included, ignoring any prefix.
            // For "T:A.B" and "M:A.A" it compares ":A.B" with ":A.A". An id with no colon makes
            // IndexOf return -1, and Substring then throws.
            string finalTypeX = x.Substring(x.IndexOf(':'));
            string finalTypeY = y.Substring(y.IndexOf(':'));
            return finalTypeX.CompareTo(finalTypeY);
        }

        private void StripAllText(XmlDocument xdoc)
        {
            // Starting at the document node lets the walk reach the root element while never
            // removing the document itself.
            RecurseChildNodes(xdoc);
        }

        private void DoHeuristicCleanup(DiffEntry cleanMe)
        {
            // Changes only the entry's stored id, not the id attribute of its node.
            cleanMe.ID = ReturnHeuristicCleanupString(cleanMe.ID);
        }

        private string ReturnHeuristicCleanupString(string inString)
        {
            string msg = inString;
            // Double backticks are collapsed first, then ".{" loses its dot: "M``1" becomes "M`1"
            // and "A.{B}" becomes "A{B}".
            msg = msg.Replace("``", "`");
            msg = msg.Replace(".{", "{");
            return msg;
        }
        //Clears the contents of return and m tags that hold no attrs child
        private void NukeFinal(XmlNode node)
        {
            // Children are handled first, so nested m or return nodes are cleared before their
            // ancestors are checked. An m or return with an attrs child keeps all its content.
            foreach (XmlNode childNode in node.ChildNodes) {
                NukeFinal(childNode);
            }

            if (node.Name == "return" || node.Name == "m") {
                bool hasAttrs = false;
                foreach (XmlNode childNode in node.ChildNodes) {
                    if (childNode.Name == "attrs") { hasAttrs = true; }
                }
                if (!hasAttrs) {
                    node.InnerXml = "";
                }
            }
        }

        //Nukes all a, br, minus tags w/ content inside, we gotta do this becuase there are some specific things that get rendered differently in XGen and we dont want
        //to consider this a breaking change due to legacy GDN documents so essentially we are only comparing prose
        private void RecurseChildNodes(XmlNode node)
        {
            // Walks backwards so that removing child i does not shift the children still to be
            // visited. Each child's subtree is processed before the child itself.
            for (int i = node.ChildNodes.Count - 1; i >= 0; i--) {
                RecurseChildNodes(node.ChildNodes[i]);
            }
            // The document node and detached nodes have no parent to remove them from.
            if (node.NodeType == XmlNodeType.Document || node.ParentNode == null) {
                return;
            }
            
            // Only XmlText nodes match here. Whitespace and CDATA nodes are separate node types
            // and stay.
            if (node is XmlText) {
                node.ParentNode.RemoveChild(node);
            } else if ((node.ParentNode.Name == "return" || node.ParentNode.Name == "m") && (node.Name != "attrs")) {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "a") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "true") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "false") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "arg") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "minus") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "mbr") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "emdash") {
                node.ParentNode.RemoveChild(node);
            } else if (node.Name == "endash") {
                node.ParentNode.RemoveChild(node);
            }
        }

        private bool IsRefDoc(XmlDocument xdoc)
        {
            // The absolute path requires the document's root element itself to be xanx with a
            // syntax child.
            if (xdoc.SelectNodes("/xanx/syntax").Count > 0)
                return true;
            else
                return false;
        }

        private bool IsRefXANXNode(XmlNode xnode)
        {
            // Relative path: the node must have a direct syntax child.
            if (xnode.SelectNodes("syntax").Count > 0)
                return true;
            else
                return false;
        }

        private string GetID(string XmlPath, XslCompiledTransform idTransform)
        {
            // Runs the compiled transform on the file and parses its output. The output must be
            // well-formed XML, or LoadXml throws.
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            idTransform.Transform(XmlPath, writer);
            writer.Close();
            XmlDocument topic = new XmlDocument();
            topic.LoadXml(stringWriter.ToString());
            // Expects the output's root to be topic with an id child. Returns that child's text,
            // or null when it is absent.
            XmlNode node = topic.SelectSingleNode("topic/id");
            if (node != null) {
                return node.InnerText;
            } else {
                return null;
            }
        }
        public string GetHTMLDiffResults()
        {
            // Null if DifferenceDocs has not yet completed.
            return m_szHTMLResults;
        }
    }


}
