/*
 * Merges a tree of exported HTML help pages into one HTML file per language, then hands each file
 * to an external tool that renders it as a PDF. Main resolves the command-line paths against the
 * executable's folder, reads the product name from a JSON config to name the outputs, and loads a
 * JSON table of contents. For German, Italian and French in turn, CreateHtmlDocument loads the
 * main page and strips site chrome through ExtractHtmlContent. ReadTocFiles then walks the tree
 * depth-first, appending a section heading for each branch and the cleaned page body of each leaf.
 * The result is saved and the converter process is started on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using HtmlAgilityPack;
using Newtonsoft.Json;               

namespace MergeHtml
{
    /// <summary>
    /// Holds all merge logic as static methods; the node passed by ref to the helpers is edited in
    /// place and never reassigned.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Selects the source folder in CreateHtmlDocument and the title field in ReadTocFiles; de
        /// reads from the root of FilePath, while it and fr read from subfolders of the same name.
        /// </summary>
        private enum Language {
            de, it, en, fr
        }

        /// <summary>
        /// Name of the page file looked up inside each leaf's Url folder.
        /// </summary>
        const string FileName = "index.html";

        static void Main(string[] args)
        {

            // Stays null when parsing fails, for example when a Required option is absent, so
            // success starts false and no output is written.
            Options options = null;
            Parser.Default.ParseArguments<Options>(args)
            .WithParsed(o => options = o);

            bool success = options != null;

            // Every configured path is combined with this folder; Path.Combine returns the second
            // part unchanged when it is rooted, so absolute options still work.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            String tocFileName = string.Empty;
            String pdfFileName = string.Empty;
            if (options != null)
            {
                if (string.IsNullOrEmpty(options.ConfigPath))
                {
                    Console.WriteLine("config path must be set ");
                    success = false;
                }
                else
                {
                    // Runs before the toc block because tocFileName, used there, is derived from
                    // the product read here.
                    var fn = Path.Combine(baseDir, options.ConfigPath);
                    options.ConfigPath = Path.GetFullPath(fn);
                    var configLines = File.ReadLines(options.ConfigPath).ToList();
                    var jsonConfig = string.Concat(configLines);
                    var configItem = JsonConvert.DeserializeObject<ConfigItem>(jsonConfig);

                    // A missing productused value, or a config that deserializes to null, gives
                    // the fallback names NoProductSet.html, NoProductSet.pdf and
                    // NoProductSet.json. Any outputFile option is overwritten here.
                    options.OutputName = (configItem?.Product ?? "NoProductSet") + ".html";
                    pdfFileName = (configItem?.Product ?? "NoProductSet") + ".pdf";
                    tocFileName = (configItem?.Product ?? "NoProductSet") + ".json";
                }

                if (string.IsNullOrEmpty(options.FilePath))
                {
                    Console.WriteLine("filepath must be set ");
                    success = false;
                }
                else
                {
                    var fn = Path.Combine(baseDir, options.FilePath);
                    options.FilePath = Path.GetFullPath(fn);
                }

                

                if (string.IsNullOrEmpty(options.TocFile))
                {
                    Console.WriteLine("toc file must be set");
                    success = false;
                }
                else
                {
                    // The toc option names a folder; the file read is the product name plus .json
                    // inside it, e.g. toc "toc" and product "X" give baseDir\toc\X.json.
                    var tocFilePath = Path.Combine(baseDir, options.TocFile, tocFileName);
                    options.TocFile = Path.GetFullPath(tocFilePath);
                }

                if (string.IsNullOrEmpty(options.PDFTool))
                {
                    Console.WriteLine("pdf tool must be set");
                    success = false;
                }
                else
                {
                    var pdfToolPath = Path.Combine(baseDir, options.PDFTool);
                    options.PDFTool = Path.GetFullPath(pdfToolPath);
                }
            }


            // All four required values must have been present; the checks above keep going after a
            // failure, so each missing one is reported.
            if (success)
            {
                var tocLines = File.ReadLines(options.TocFile).ToList();
                var jsonMenuitems = string.Concat(tocLines);
                var toc = JsonConvert.DeserializeObject<List<MenuItem>>(jsonMenuitems);

                // Each language builds its own document from the same parsed toc; only the source
                // folder and the heading titles differ.
                var docHtml = CreateHtmlDocument(Language.de, toc, options);
               
                // Outputs land in the executable's folder with a language prefix, e.g. DE_X.html
                // and DE_X.pdf.
                var newHTMLPath = Path.Combine(baseDir, "DE_" + options.OutputName);
                docHtml.Save(newHTMLPath);

                var newPdfPath = Path.Combine(baseDir, "DE_"+pdfFileName);
                
                var xslPath=Path.Combine(baseDir, "tocStyle.xsl");
                // The {0} and {1} placeholders are the input HTML and the output PDF; {2} is the
                // XSL used for the generated table of contents. The paths are quoted, so paths
                // containing spaces stay one argument each.
                var processArgument = string.Format("-L 10mm -R 10mm -T 10mm -B 10mm --footer-right [page]/[topage] --enable-local-file-access --footer-font-size 9 --outline-depth 2 --encoding utf8 toc --xsl-style-sheet \"{2}\"  \"{0}\" \"{1}\"", newHTMLPath, newPdfPath, xslPath);
                // Process.Start returns without waiting for the converter, so the next language is
                // built while this PDF may still be rendering. The flags set 10 mm margins, a
                // page/total footer and a generated table of contents.
                System.Diagnostics.Process.Start(options.PDFTool, processArgument);

                var docItHtml = CreateHtmlDocument(Language.it, toc, options);

                var newITHTMLPath = Path.Combine(baseDir, "IT_" + options.OutputName);
                docItHtml.Save(newITHTMLPath);

                var newItPdfPath = Path.Combine(baseDir, "IT_" + pdfFileName);

                var processArgumentIt = string.Format("-L 10mm -R 10mm -T 10mm -B 10mm --footer-right [page]/[topage] --enable-local-file-access --footer-font-size 9 --outline-depth 2 --encoding utf8 toc --xsl-style-sheet \"{2}\"  \"{0}\" \"{1}\"", newITHTMLPath, newItPdfPath, xslPath);
                System.Diagnostics.Process.Start(options.PDFTool, processArgumentIt);


                var docFrHtml = CreateHtmlDocument(Language.fr, toc, options);

                var newFRHTMLPath = Path.Combine(baseDir, "FR_" + options.OutputName);
                docFrHtml.Save(newFRHTMLPath);

                var newFrPdfPath = Path.Combine(baseDir, "FR_" + pdfFileName);

                var processArgumentFr = string.Format("-L 10mm -R 10mm -T 10mm -B 10mm --footer-right [page]/[topage] --enable-local-file-access --footer-font-size 9 --outline-depth 2 --encoding utf8 toc --xsl-style-sheet \"{2}\"  \"{0}\" \"{1}\"", newFRHTMLPath, newFrPdfPath, xslPath);
                System.Diagnostics.Process.Start(options.PDFTool, processArgumentFr);

            }

        }

        /// <summary>
        /// Loads the language's main page, cleans it, then appends every toc entry into its
        /// pageContent div, so the main page's own content comes first. The returned object is the
        /// loaded main document itself, since ExtractHtmlContent returns the instance it was given.
        /// </summary>
        private static HtmlDocument CreateHtmlDocument(Language language, List<MenuItem> toc, Options options)
        {
            string path = options.FilePath;

            // Any language other than fr and it, including en, reads from FilePath itself.
            if (language == Language.fr)
                path = Path.Combine(options.FilePath, "fr");
            else if (language == Language.it)
                path = Path.Combine(options.FilePath, "it");

            
            var mainIndex = Path.Combine(path, options.Mainpage);

            HtmlDocument startHtmlDocument = new HtmlDocument();
            startHtmlDocument.Load(mainIndex);

            // Image paths for the main page are built from the root FilePath here, while leaf
            // pages in ReadTocFiles receive the language folder.
            HtmlDocument htmlDocument = ExtractHtmlContent(startHtmlDocument, options.FilePath);
            // The main page must contain a div with id pageContent; every toc page is appended
            // into it.
            HtmlNode pageContent = htmlDocument.DocumentNode.SelectSingleNode("//div[@id='pageContent']");

            foreach (MenuItem subItem in toc)
            {
                ReadTocFiles(ref pageContent, subItem, path, language);
            }

            // The stylesheet link is added after ExtractHtmlContent has removed every link
            // element, so it is the only one left in the saved file; startHtmlDocument and
            // htmlDocument are the same object.
            var htmlHeadNode = startHtmlDocument.DocumentNode.SelectSingleNode("//head");
            var newLink = htmlHeadNode.OwnerDocument.CreateElement("link");
            newLink.Attributes.Append("rel", "stylesheet");
            newLink.Attributes.Append("href", "PdfStyle.css");

            htmlHeadNode.AppendChild(newLink);

            return htmlDocument;

        }

        /// <summary>
        /// Spells out umlauts and ß so a URL matches an on-disk name. With toLower the string is
        /// lowercased first, so only lowercase forms need replacing: "Ärger.png" gives
        /// "aerger.png". Without it, case is kept and both cases are replaced: "Ärger.png" gives
        /// "Aerger.png".
        /// </summary>
        public static string ReplaceSpecialGermanCharactersForFilename(string input, bool toLower = true)
        {
            string ret = string.Empty;

            if (toLower)
            {
                ret=input.ToLower();
                ret = ret.Replace("ü", "ue");
                ret = ret.Replace("ß", "ss");
                ret = ret.Replace("ä", "ae");
                ret = ret.Replace("ö", "oe");
             }
            else
            {
                ret = input;
                ret= ret.Replace("ä", "ae");
                ret = ret.Replace("ö", "oe");
                ret = ret.Replace("ü", "ue");
                ret = ret.Replace("Ä", "Ae");
                ret = ret.Replace("Ö", "Oe");
                ret = ret.Replace("Ü", "Ue");
                ret = ret.Replace("ß", "ss");
            }
            return ret;
        }

        /// <summary>
        /// Edits docHTML in place and returns the same instance. The passes are handed the page's
        /// pageContent div, but every XPath they use starts with //, so each one reaches the whole
        /// document, head included. The page is expected to contain that div.
        /// </summary>
        private static HtmlDocument ExtractHtmlContent(HtmlDocument docHTML, string path)
        {
            //remove headermenu and sidemenu and footer
            var bodyNode = docHTML.DocumentNode.SelectSingleNode("//body");
           
            
            // Removed before the other passes so their images, links and headings are neither
            // rewritten nor carried into the merged file.
            var headerMenuNode = bodyNode.SelectSingleNode("//div[@id='headermenu']");
            headerMenuNode?.ParentNode.RemoveChild(headerMenuNode);
            var sideMenuNode = bodyNode.SelectSingleNode("//div[@id='sidemenu']");
            sideMenuNode?.ParentNode.RemoveChild(sideMenuNode);
            var footerNode = bodyNode.SelectSingleNode("//div[@id='footer']");
            footerNode?.ParentNode.RemoveChild(footerNode);


            var pageContent = bodyNode.SelectSingleNode("//div[@id='pageContent']");

            SetCorrectImagePath(ref pageContent, path);
            SetInternalLinks(ref pageContent);
            SetCodeClass(ref pageContent);
            RemoveStyleNodes(ref pageContent);
            RemoveScriptNodes(ref pageContent);
            RemoveMetaNodes(ref pageContent);
            RemoveLinkNodes(ref pageContent);

            CorrectHeadings(ref pageContent);

            return docHTML;

        }

        private static void SetCorrectImagePath(ref HtmlNode node, string path)
        {
            var imageNodes = node.SelectNodes("//img");
            if (imageNodes != null && imageNodes.Any())
            {
                foreach (var imgNode in imageNodes)
                {
                    var src = imgNode.GetAttributeValue("src", null);
                    // Only a leading /documentation is checked here, but Replace removes it
                    // wherever it appears in src.
                    if (src != null && src.StartsWith("/documentation"))
                        src = src.Replace("/documentation", "");
                    if (src!=null)
                        imgNode.SetAttributeValue("src", "file:///" + path+ ReplaceSpecialGermanCharactersForFilename(src,false));
                }
            }
        }

        /// <summary>
        /// Demotes each heading by one level, leaving h1 free for the section headings that
        /// ReadTocFiles inserts; h6 becomes h7. Levels run from h6 up to h1 because each pass
        /// selects afresh: doing h1 first would turn it into h2, and the h2 pass would then demote
        /// it again.
        /// </summary>
        private static void CorrectHeadings(ref HtmlNode node)
        {
            var headingNodes = node.SelectNodes("//h6");
            if (headingNodes != null && headingNodes.Any())
            {
                foreach (var newNode in headingNodes.ToList())
                {
                    // The closing node is renamed too, so the saved end tag matches the new name.
                    newNode.Name = "h7";
                    newNode.EndNode.Name = "h7";
                }
            }
            
            headingNodes = node.SelectNodes("//h5");
            if (headingNodes != null && headingNodes.Any())
            {
                foreach (var newNode in headingNodes.ToList())
                {
                    newNode.Name = "h6";
                    newNode.EndNode.Name = "h6";
                }
            }
            headingNodes = node.SelectNodes("//h4");
            if (headingNodes != null && headingNodes.Any())
            {
                foreach (var newNode in headingNodes.ToList())
                {
                    newNode.Name = "h5";
                    newNode.EndNode.Name = "h5";
                }
            }
            headingNodes = node.SelectNodes("//h3");
            if (headingNodes != null && headingNodes.Any())
            {
                foreach (var newNode in headingNodes.ToList())
                {
                    newNode.Name = "h4";
                    newNode.EndNode.Name = "h4";
                }
            }
            headingNodes = node.SelectNodes("//h2");
            if (headingNodes != null && headingNodes.Any())
            {
                foreach (var newNode in headingNodes.ToList())
                {
                    newNode.Name = "h3";
                    newNode.EndNode.Name = "h3";
                }
            }

            headingNodes = node.SelectNodes("//h1");
            if (headingNodes != null && headingNodes.Any())
            {
                foreach (var newNode in headingNodes.ToList())
                {
                    newNode.Name = "h2";
                    newNode.EndNode.Name = "h2";
                }
            }
        }

        /// <summary>
        /// Both script and noscript elements are removed; ToList takes a copy so removing nodes
        /// does not disturb the loop.
        /// </summary>
        private static void RemoveScriptNodes(ref HtmlNode node)
        {
            var scriptNodes = node.SelectNodes("//script");
            if (scriptNodes != null && scriptNodes.Any())
            {
                foreach (var item in scriptNodes.ToList())
                {
                    item.ParentNode.RemoveChild(item);
                }
            }

            var noScriptNodes = node.SelectNodes("//noscript");
            if (noScriptNodes != null && noScriptNodes.Any())
            {
                foreach (var item in noScriptNodes.ToList())
                {
                    item.ParentNode.RemoveChild(item);
                }
            }
        }

        /// <summary>
        /// Style elements are dropped so the page's own styling does not reach the merged file,
        /// where PdfStyle.css is linked instead.
        /// </summary>
        private static void RemoveStyleNodes(ref HtmlNode node)
        {
            var styleNodes = node.SelectNodes("//style");
            if (styleNodes != null && styleNodes.Any())
            {
                foreach (var item in styleNodes.ToList())
                {
                    item.ParentNode.RemoveChild(item);
                }
            }
        }

        /// <summary>
        /// Matches link elements in head as well, which is why CreateHtmlDocument adds its
        /// stylesheet link only after extraction.
        /// </summary>
        private static void RemoveLinkNodes(ref HtmlNode node)
        {
            var linkNodes = node.SelectNodes("//link");
            if (linkNodes != null && linkNodes.Any())
            {
                foreach (var item in linkNodes)
                {
                    item.ParentNode.RemoveChild(item);
                }
            }
        }

        private static void RemoveMetaNodes(ref HtmlNode node)
        {
            var metaNodes = node.SelectNodes("//meta");
            if (metaNodes != null && metaNodes.Any())
            {
                foreach (var item in metaNodes)
                {
                    item.ParentNode.RemoveChild(item);
                }
            }
        }

        /// <summary>
        /// Turns page links into in-document anchors that match the ids set in ReadTocFiles; links
        /// with a scheme, such as http: or mailto:, and fragment links are kept as they are. The
        /// query string is cut off, dots are dropped and slashes become underscores. For example,
        /// "/a/b.html?x=1" becomes "#grafik_products_a_bhtml". The absolute "//a" path matches
        /// anchors anywhere in the document, not only under node.
        /// </summary>
        private static void SetInternalLinks(ref HtmlNode node)
        {
            var anchorNodes = node.SelectNodes("//a");
            if (anchorNodes != null && anchorNodes.Any())
            {
                foreach (var anchorNode in anchorNodes)
                {
                    var href = anchorNode.GetAttributeValue("href", null);
                    if (href != null && !href.StartsWith("#") && !href.Contains(":"))
                    {
                        href=href.Split('?').First()??href;
                        anchorNode.SetAttributeValue("href", "#grafik_products"+ href.Replace(".","").Replace("/","_"));
                   }
                }
            }
        }

        /// <summary>
        /// Renames code elements to div and adds the class code, so inline code becomes a block
        /// that a stylesheet can target through that class.
        /// </summary>
        private static void SetCodeClass(ref HtmlNode node)
        {
            var codeNodes = node.SelectNodes("//code");
            if (codeNodes != null && codeNodes.Any())
            {
                foreach (var codeNode in codeNodes)
                {
                    codeNode.Name = "div";
                    codeNode.EndNode.Name = "div";
                    codeNode.AddClass("code");
                }
            }

        }

        /// <summary>
        /// Walks one toc node depth-first, appending into parentNode in toc order. A leaf
        /// contributes its cleaned page body; a branch contributes a heading followed by its
        /// children, and a branch's own Url is not loaded.
        /// </summary>
        private static void ReadTocFiles(ref HtmlNode parentNode, MenuItem item, string path, Language language)
        {
           
            // A null or empty items list marks a leaf.
            if (item.menuItems == null || item.menuItems.Count==0)
            {
                // The Url uses forward slashes; a leading one is dropped and the rest are turned into
                // the platform's separator before being combined with the language folder.
                var filePath = Path.Combine(path, item.Url.TrimStart('/').Replace('/', Path.DirectorySeparatorChar), FileName);

                // A leaf whose page file does not exist is skipped without any message.
                if (File.Exists(filePath))
                {
                    HtmlDocument startHtmlDocument = new HtmlDocument();
                    startHtmlDocument.Load(filePath);

                    // Cleaning uses the language folder for image paths; the result is read back
                    // from the same document.
                    ExtractHtmlContent(startHtmlDocument, path);
                    HtmlNode pageContent = startHtmlDocument.DocumentNode.SelectSingleNode("//div[@id='pageContent']");
                    // The id is built the same way as the hrefs in SetInternalLinks, so links
                    // between pages resolve inside the merged file: Url "/a/b" gives id
                    // "grafik_products_a_b".
                    pageContent.SetAttributeValue("id", "grafik_products"+item.Url.Replace(".", "").Replace("/", "_"));
                    parentNode.AppendChild(pageContent);
                }
            }
            else
            {

                //insert Heading
                var headingNode = parentNode.OwnerDocument.CreateElement("h1");

                // Any language other than it and fr takes the De title; InnerHtml means markup in
                // a title is parsed, not escaped.
                if (language==Language.it)
                    headingNode.InnerHtml = item.It;
                else if (language == Language.fr)
                    headingNode.InnerHtml = item.Fr;
                else
                    headingNode.InnerHtml = item.De;

                parentNode.AppendChild(headingNode);

                foreach (var subItem in item.menuItems)
                {
                    ReadTocFiles(ref parentNode, subItem, path, language);
                }
            }
        }
    }

    /// <summary>
    /// One node of the JSON table of contents: a url for leaf pages, a title per language, and
    /// nested items for branches.
    /// </summary>
    public class MenuItem
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("de")]
        public string De { get; set; }

        [JsonProperty("it")]
        public string It { get; set; }

        [JsonProperty("fr")]
        public string Fr { get; set; }

        [JsonProperty("items")]
        public List<MenuItem> menuItems { get; set; }
    }

    /// <summary>
    /// Settings read from the config JSON; only Product is used in this program, to name the
    /// outputs.
    /// </summary>
    public class ConfigItem
    {
        [JsonProperty("productused")]
        public string Product { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("elasticurl")]
        public string ElasticUrl { get; set; }

        [JsonProperty("elasticcredentials")]
        public string ElasticCredentials { get; set; }

        [JsonProperty("elasticindex")]
        public string ElasticIndex { get; set; }

        [JsonProperty("elasticapikey")]
        public string ElasticApiKey { get; set; }

        [JsonProperty("useindex")]
        public string UseIndex { get; set; }
    }

    /// <summary>
    /// Command-line options, whose paths may be relative to the executable's folder. The parser
    /// enforces the Required ones, so a missing one leaves Main's options null.
    /// </summary>
    public class Options
    {
        [Option("filepath", HelpText = "Filepath to parse", Required = true)]
        public string FilePath { get; set; }

        [Option("configpath", HelpText = "Configpath to parse", Required = true)]
        public string ConfigPath { get; set; }

        [Option("mainpage", HelpText = "Mainpage to parse", Required = true)]
        public string Mainpage { get; set; }

        /// <summary>
        /// Not required because Main replaces it with the product name from the config.
        /// </summary>
        [Option("outputFile", HelpText = "the output file", Required = false)]
        public string OutputName { get; set; }

        [Option("toc", HelpText = "the toc file", Required = true)]
        public string TocFile { get; set; }

        [Option("pdftool", HelpText = "the pdf tool", Required = true)]
        public string PDFTool { get; set; }
    }

}
