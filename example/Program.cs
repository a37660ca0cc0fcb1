/*
 * Passes the documents from the third argument on, with the manifest and XSL swapped into the
 * library's parameter order, to the diff, then prints its HTML report.
 */
using System;
using System.Collections.Generic;
using DiffLibrary;

namespace Example
{
    // Usage: Example FileInfo.xsl xgen.xml doc1.xml [doc2.xml ...]
    class Program
    {
        static void Main(string[] args)
        {
            List<string> docs = new List<string>(args[2..]);
            Diff diff = new Diff();
            diff.DifferenceDocs(docs, args[1], args[0]);
            Console.WriteLine(diff.GetHTMLDiffResults());
        }
    }
}
