/*
 * Builds a hidden search results page that shows items through the location item display template.
 * CreateEsriSearchResultPage makes sure a hidden web page library exists, creates a web part page
 * in it through a batch command, then loads that page's file and fills its zones.
 * AddSearchWebParts imports search box, navigation, result, refinement and script editor web parts
 * from the site's web part gallery, each import running only if the previous one succeeded. Parts
 * are placed on the page only once the first four imports have all succeeded. An SPException
 * anywhere in that chain is swallowed, leaving the page with whatever parts were already saved.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.WebControls;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Administration.Query;

namespace ESRI.ArcGIS.Mapping.SharePoint.Search
{
    class MapResultPageManager
    {
        /// <summary>
        /// Serves as the library title and as the folder in the page URL, so the page path below
        /// assumes the library's folder carries this same name.
        /// </summary>
        private const string PagesDocumentLibraryString = "ArcGIS Maps Pages";

        public static void CreateEsriSearchResultPage(SearchServiceApplicationProxy searchAppProxy, SPWeb web, string pageTitle)
        {
            // Layout template 3 supplies the Header, LeftColumn and Body zones that the web parts
            // are added to below.
            CreateWebPartPage(GetPagesDocumentLibrary(web), pageTitle, 3);
            // The page is found by URL: library folder, title, then .aspx; a title of Map Search
            // gives ArcGIS Maps Pages/Map Search.aspx, so pageTitle must also be usable as a file
            // name.
            AddSearchWebParts(searchAppProxy, web.GetFile(string.Format("{0}/{1}.aspx", PagesDocumentLibraryString, pageTitle)), web);
        }

        private static SPList GetPagesDocumentLibrary(SPWeb web)
        {
            // Creates the library only when no list has exactly this title; web.Update persists
            // the new list before it is fetched by title.
            if (web.Lists.Cast<SPList>().Any(list => list.Title == PagesDocumentLibraryString) == false)
            {
                web.Lists.Add(PagesDocumentLibraryString, "", SPListTemplateType.WebPageLibrary);
                web.Update();
            }
            SPList documentLibrary = web.Lists[PagesDocumentLibraryString];
            // The library is hidden from site navigation, and Update is called only when the flag
            // actually changes.
            if (!documentLibrary.Hidden)
            {
                documentLibrary.Hidden = true;
                documentLibrary.Update();
            }
            return documentLibrary;
        }

        private static string CreateWebPartPage(SPList list, string pageTitle, int layoutTemplate)
        {
            // CAML batch for the NewWebPage command: {0} is the list id, {1} the page title and
            // {2} the layout template number.
            const string createPageAspx = @"<?xml version=""1.0"" encoding=""UTF-8""?>
                                            <Method ID=""0,NewWebPage"">
                                            <SetList Scope=""Request"">{0}</SetList>
                                            <SetVar Name=""Cmd"">NewWebPage</SetVar>
                                            <SetVar Name=""ID"">New</SetVar>
                                            <SetVar Name=""Type"">WebPartPage</SetVar>
                                            <SetVar Name=""WebPartPageTemplate"">{2}</SetVar>
                                            <SetVar Name=""Overwrite"">true</SetVar>
                                            <SetVar Name=""Title"">{1}</SetVar>
                                            </Method>";
            return list.ParentWeb.ProcessBatchData(string.Format(createPageAspx, list.ID, pageTitle, layoutTemplate));
        }

        private static void AddSearchWebParts(SearchServiceApplicationProxy searchAppProxy,
            SPFile page, SPWeb web)
        {
            // The manager is disposed by the using block; shared scope puts the parts in the view
            // every user sees rather than in a personal view.
            using (SPLimitedWebPartManager spManager = page.GetLimitedWebPartManager(PersonalizationScope.Shared))
            {
                // Each ImportWebPart overwrites this message, and every following stage goes on
                // only while it stays empty.
                string errorMessage = string.Empty;
                // All five part definitions are read from the site's web part gallery by relative
                // URL.
                SPFile spResultWebPartFile = web.GetFile("_catalogs/wp/ResultScript.webpart");
                SPFile spSearchBoxWebPartFile = web.GetFile("_catalogs/wp/SearchBoxScript.webpart");
                SPFile spRefinementWebPartFile = web.GetFile("_catalogs/wp/RefinementScript.webpart");
                SPFile scriptEditorFile = web.GetFile("_catalogs/wp/MSScriptEditor.webpart");
                SPFile navigationFile = web.GetFile("_catalogs/wp/Navigation.webpart");
                try
                {
                    //Add SearchBox webpart
                    using (XmlTextReader XmlReader = new XmlTextReader(spSearchBoxWebPartFile.OpenBinaryStream()) { XmlResolver = null })
                    {
                        System.Web.UI.WebControls.WebParts.WebPart spSearchBoxWebPart = spManager.ImportWebPart(XmlReader, out errorMessage);
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            using (XmlTextReader XmlReader1 = new XmlTextReader(navigationFile.OpenBinaryStream()) { XmlResolver = null })
                            {
                                System.Web.UI.WebControls.WebParts.WebPart spNavigationWebPart = spManager.ImportWebPart(XmlReader1, out errorMessage);
                                if (string.IsNullOrEmpty(errorMessage))
                                {
                                    //Add Result webpart
                                    using (XmlTextReader XmlReader2 = new XmlTextReader(spResultWebPartFile.OpenBinaryStream()) { XmlResolver = null })
                                    {
                                        // The cast expects the gallery definition to produce a
                                        // result script web part.
                                        ResultScriptWebPart spResultWebPart = (ResultScriptWebPart)spManager.ImportWebPart(XmlReader2, out errorMessage);
                                        if (string.IsNullOrEmpty(errorMessage))
                                        {
                                        //Modify the default item template as map item tempalte 
                                        spResultWebPart.ItemTemplateId = @"~sitecollection/_catalogs/masterpage/Display Templates/Search/Item_EsriLocation.js";
                                        // Makes the part use the item template set above for every
                                        // result instead of choosing a template by result type.
                                        spResultWebPart.BypassResultTypes = true;

                                        SearchObjectOwner owner = new SearchObjectOwner(SearchObjectLevel.SPSite, web);
                                        // Looks up the Esri Locations result source at site
                                        // collection level; when it is absent the part keeps the
                                        // query settings from its definition.
                                        SourceRecord source = searchAppProxy.GetResultSourceByName("Esri Locations", owner);
                                        if (source != null)
                                        {
                                            // Doubled braces are literal braces in string.Format,
                                            // giving JSON such as
                                            // {"SourceID":"<id>","SourceName":"Esri
                                            // Locations","SourceLevel":"SPSite"}.
                                            spResultWebPart.DataProviderJSON = string.Format(@"{{
                                                ""SourceID"":""{0}"",
                                                ""SourceName"":""{1}"",
                                                ""SourceLevel"":""SPSite""                                                
                                                }}", source.Id, source.Name);
                                        }
                                        }
                                        if (string.IsNullOrEmpty(errorMessage))
                                        {
                                            //Add refiner webpart
                                            using (XmlTextReader XmlReader3 = new XmlTextReader(spRefinementWebPartFile.OpenBinaryStream()) { XmlResolver = null })
                                            {
                                                System.Web.UI.WebControls.WebParts.WebPart spRefinementWebPart = spManager.ImportWebPart(XmlReader3, out errorMessage);
                                                if (string.IsNullOrEmpty(errorMessage))
                                                {
                                                    // Zone ids match layout template 3, and the index
                                                    // orders parts within a zone, so Header ends up
                                                    // holding the search box, then navigation, then the
                                                    // style part.
                                                    spManager.AddWebPart(spSearchBoxWebPart, "Header", 0);
                                                    spManager.SaveChanges(spSearchBoxWebPart);

                                                    spManager.AddWebPart(spResultWebPart, "Body", 0);
                                                    spManager.SaveChanges(spResultWebPart);

                                                    spManager.AddWebPart(spRefinementWebPart, "LeftColumn", 0);
                                                    spManager.SaveChanges(spRefinementWebPart);

                                                    spManager.AddWebPart(spNavigationWebPart, "Header", 1);
                                                    spManager.SaveChanges(spNavigationWebPart);

                                                    // The script editor is imported last and carries
                                                    // only CSS that tightens web part zone spacing; if
                                                    // its import fails, the four parts already saved
                                                    // stay on the page.
                                                    using (XmlTextReader XmlReader5 = new XmlTextReader(scriptEditorFile.OpenBinaryStream()) { XmlResolver = null })
                                                    {
                                                        ScriptEditorWebPart editor = (ScriptEditorWebPart)spManager.ImportWebPart(XmlReader5, out errorMessage);
                                                        string scriptString = @"<style>
                                                            .ms-webpartPage-root {
                                                                border-spacing: 1px !important;
                                                            }
                                                            .ms-webpartzone-cell {
                                                                margin: 0px !important;
                                                            }
                                                            </style>";
                                                        if (string.IsNullOrEmpty(errorMessage))
                                                        {
                                                            editor.Content = scriptString;
                                                            spManager.AddWebPart(editor, "Header", 2);
                                                            spManager.SaveChanges(editor);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (SPException)
                {
                }
            }
        }
    }
}
