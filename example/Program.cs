/*
 * Runs the feature receiver once against a site built in code and prints what it changed. Main
 * builds the webs from its arguments with BuildSite and activates the receiver on the first (root)
 * web. It then prints each web's master and custom master URLs and the level of each custom page
 * and theme file. Finally it deactivates the receiver and prints the masters again, whether the
 * theme list remains and which custom pages are left.
 */
using System;
using System.Linq;
using CustomTheme.Features.Feature1;
using Microsoft.SharePoint;

namespace CustomTheme.Example
{
    /// <summary>
    /// Does SharePoint's part: builds a site as the feature's module leaves it, then activates and
    /// deactivates the feature on its root web.
    /// </summary>
    public static class Program
    {
        static readonly string[] customPages = { "Custom.14.master", "Custom.Meetings.master", "Custom.Search.master" };

        public static void Main(string[] args)
        {
            SPSite site = BuildSite(args);
            // With no arguments the site has no webs, and First throws InvalidOperationException.
            SPWeb root = site.AllWebs.First();
            SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = root } };
            Feature1EventReceiver receiver = new Feature1EventReceiver();

            receiver.FeatureActivated(properties);
            Console.WriteLine("Activated:");
            PrintMasters(site);
            foreach (string page in customPages)
            {
                Console.WriteLine("  " + page + ": " + root.GetFile("_catalogs/masterpage/" + page).Level);
            }
            foreach (SPListItem item in root.Lists["CustomThemeList"].Items)
            {
                Console.WriteLine("  " + item.Url + ": " + root.GetFile(item.Url).Level);
            }

            receiver.FeatureDeactivating(properties);
            Console.WriteLine("Deactivated:");
            PrintMasters(site);
            Console.WriteLine("  CustomThemeList exists: " + Feature1EventReceiver.ListExists(root, "CustomThemeList"));
            // This checks Exists rather than reading Level, because Level throws
            // FileNotFoundException for a file that is gone.
            Console.WriteLine("  custom pages left: " + string.Join(", ", customPages.Where(page => root.GetFile("_catalogs/masterpage/" + page).Exists)));
        }

        /// <summary>
        /// Each argument is a web's server-relative URL and template id, as "/sites/team:1"; the
        /// first is the root web.
        /// </summary>
        public static SPSite BuildSite(params string[] webs)
        {
            SPSite site = new SPSite();
            foreach (string arg in webs)
            {
                // The last colon splits the URL from the template id, so "/sites/team:1" gives
                // "/sites/team" and 1. An argument with no colon makes Substring throw, and a
                // non-numeric id makes int.Parse throw.
                int colon = arg.LastIndexOf(':');
                SPWeb web = site.AllWebs.Add(arg.Substring(0, colon), int.Parse(arg.Substring(colon + 1)));
                SPDocumentLibrary gallery = web.Lists.Add("Master Page Gallery", "_catalogs/masterpage");
                foreach (string page in new[] { "v4.master", "MWSDefaultv4.master", "minimal.master" })
                {
                    gallery.Add(page, SPFileLevel.Published);
                }
                // Only the root gallery needs approval and holds the custom pages, which start
                // checked out. Only the root gets the theme list, with one file checked out and
                // one left as a draft, so every custom file starts unpublished.
                if (web.IsRootWeb)
                {
                    gallery.EnableModeration = true;
                    foreach (string page in customPages)
                    {
                        gallery.Add(page, SPFileLevel.Checkout);
                    }
                    SPDocumentLibrary themes = web.Lists.Add("CustomThemeList", "CustomThemeList");
                    themes.Add("theme.css", SPFileLevel.Checkout);
                    themes.Add("logo.png", SPFileLevel.Draft);
                }
            }
            return site;
        }

        private static void PrintMasters(SPSite site)
        {
            foreach (SPWeb web in site.AllWebs)
            {
                // Masters that are not yet set are null and print as empty text.
                Console.WriteLine("  " + web.ServerRelativeUrl + " (" + web.WebTemplateId + "): " + web.MasterUrl + ", " + web.CustomMasterUrl);
            }
        }
    }
}
