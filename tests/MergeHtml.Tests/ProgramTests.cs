/*
 * Runs the merge program's entry point against a sample documentation tree and checks what it
 * leaves in the test output directory: one merged HTML file per language, PDF files made through
 * an external tool, and an error message for bad arguments. Each merge test builds the same
 * argument list and changes only the PDF tool. Separate tests check the outline-to-HTML stylesheet
 * and the filename helper for German characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using HtmlAgilityPack;
using Xunit;

namespace MergeHtml.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The output directory must sit four levels below the folder that holds the sample tree,
        /// or every path here points to nothing.
        /// </summary>
        static readonly string Sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../sample"));
        static readonly string Docs = Path.Combine(Sample, "docs");

        static string[] Args(string pdfTool) => new[] { "--filepath", Docs, "--configpath", Path.Combine(Sample, "config.json"),
            "--mainpage", "index.html", "--toc", Path.Combine(Sample, "toc"), "--pdftool", pdfTool };

        /// <summary>
        /// The entry point is called through reflection, so the tests run exactly what the command
        /// line would run.
        /// </summary>
        static void RunMain(string[] args) => typeof(MenuItem).Assembly.EntryPoint.Invoke(null, new object[] { args });

        [Fact]
        public void MergeWritesOneCleanedDocumentPerLanguage()
        {
            // `/bin/true` exits successfully without writing anything, so this test checks only
            // the merged HTML.
            RunMain(Args("/bin/true"));

            // German has no subfolder, so `Path.Combine(Docs, "")` gives the docs root itself.
            foreach (var (prefix, folder, group) in new[] { ("DE_", "", "Einrichtung"), ("IT_", "it", "Configurazione"), ("FR_", "fr", "Mise en service") })
            {
                var html = new HtmlDocument();
                html.Load(Path.Combine(AppContext.BaseDirectory, prefix + "Mein Handbuch.html"));
                var root = html.DocumentNode;
                foreach (var gone in new[] { "//div[@id='headermenu']", "//div[@id='sidemenu']", "//div[@id='footer']",
                    "//script", "//style", "//meta", "//link[@href='site.css']", "//code", "//h4" })
                    Assert.Null(root.SelectSingleNode(gone));
                Assert.NotNull(root.SelectSingleNode("//head/link[@rel='stylesheet'][@href='PdfStyle.css']"));
                Assert.Equal(group, Assert.Single(root.SelectNodes("//h1")).InnerText);

                var page = Assert.Single(root.SelectNodes("//div[@id='pageContent']/div"));
                // The first anchor in the document must point to the page's own id.
                Assert.Equal("#" + page.Id, root.SelectSingleNode("//a").GetAttributeValue("href", null));
                Assert.NotNull(page.SelectSingleNode("h2/following-sibling::h3"));
                Assert.Equal("dotnet run", page.SelectSingleNode("div[@class='code']").InnerText);
                Assert.Equal("file:///" + Path.Combine(Docs, folder) + "/bilder/Uebersicht.png",
                    page.SelectSingleNode("img").GetAttributeValue("src", null));
            }
        }

        [Fact]
        public void PdfToolWritesOnePdfPerLanguage()
        {
            var pdfs = new[] { "DE_", "IT_", "FR_" }.Select(prefix => Path.Combine(AppContext.BaseDirectory, prefix + "Mein Handbuch.pdf")).ToList();
            pdfs.ForEach(File.Delete);
            // A file only counts as a PDF when it starts with `%PDF` and, after trailing
            // whitespace is trimmed, ends with `%%EOF`.
            static bool IsPdf(string pdf) => File.Exists(pdf) && File.ReadAllText(pdf) is var text && text.StartsWith("%PDF") && text.TrimEnd().EndsWith("%%EOF");

            RunMain(Args(Path.Combine(Sample, "../../stubs/wkhtmltopdf")));

            // The PDFs may show up after `RunMain` returns, so the loop polls once a second for up
            // to 60 seconds.
            for (var waited = 0; waited < 60 && !pdfs.All(IsPdf); waited++)
                Thread.Sleep(1000);
            Assert.All(pdfs, pdf => Assert.True(IsPdf(pdf), pdf));
        }

        [Fact]
        public void TocStyleListsTheOutlineWithLinksAndPages()
        {
            var xsl = new XslCompiledTransform();
            xsl.Load(Path.Combine(AppContext.BaseDirectory, "tocStyle.xsl"));
            var toc = new StringWriter();
            // This tree nests "Installation" inside "Einrichtung", so the nested list item must be
            // found two `ul` levels deep.
            xsl.Transform(XmlReader.Create(new StringReader("<outline xmlns='http://wkhtmltopdf.org/outline'><item title='Handbuch' page='1'>"
                + "<item title='Einrichtung' page='2' link='#a'><item title='Installation' page='3' link='#b'/></item></item></outline>")), null, toc);

            var root = new HtmlDocument();
            root.LoadHtml(toc.ToString());
            Assert.Equal("Handbuch", root.DocumentNode.SelectSingleNode("//h1").InnerText);
            // The item's text joins the title and the page number, so "Installation" on page 3
            // reads "Installation 3".
            Assert.Equal("Installation 3", root.DocumentNode.SelectSingleNode("//ul/li/ul/li[a[@href='#b']]").InnerText.Trim());
        }

        [Fact]
        public void CommandLineErrorsEndWithoutException()
        {
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // An empty tool name and an empty argument list must both print a message and
                // return instead of throwing.
                RunMain(Args(""));
                RunMain(new string[0]);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("pdf tool must be set", output.ToString());
        }

        [Fact]
        public void GermanCharactersAreReplacedLoweredOrWithTheirCase()
        {
            // By default, capital umlauts are lowered as well; passing `false` keeps their case,
            // so "Ä" becomes "Ae".
            Assert.Equal("aeoeuess-aeoeue", Program.ReplaceSpecialGermanCharactersForFilename("äöüß-ÄÖÜ"));
            Assert.Equal("aeoeuess-AeOeUe", Program.ReplaceSpecialGermanCharactersForFilename("äöüß-ÄÖÜ", false));
        }
    }
}
