/*
 * Themes a SharePoint web with custom master pages when the feature is activated and restores the
 * stock ones when it is deactivated. Activation publishes the items of a named list and the three
 * master page files, then points the web's MasterUrl and CustomMasterUrl at them through
 * applyMaster. On a root web the same URLs are applied to every other web in the site collection.
 * Deactivation deletes the list, resets the master URLs on the web and its subwebs, and only then
 * publishes and deletes the master page files. Each changed web is saved with Update.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Xml.Linq;

namespace CustomTheme.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("9481e2b1-ddcb-4582-93e1-308e152144a6")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        static readonly XNamespace WS = "http://schemas.microsoft.com/sharepoint/";
        static readonly string customlistname = "CustomThemeList";
        /// <summary>
        /// Order matters: applyMaster uses index 0 as the default page, index 1 for template 2, and
        /// index 2 as the custom master for templates 90 and 50.
        /// </summary>
        static readonly string[] masterpages = { "Custom.14.master", "Custom.Meetings.master", "Custom.Search.master" };

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWeb oWeb = (SPWeb)properties.Feature.Parent;
            string relativeUrl = oWeb.ServerRelativeUrl;
            // ServerRelativeUrl has no trailing slash except on a root web, so one is added. For
            // "/sites/a" the first file path becomes
            // "/sites/a/_catalogs/masterpage/Custom.14.master".
            if (!relativeUrl.EndsWith("/")) { relativeUrl += "/"; }

            // Check-in list items
            CheckinCustomList(oWeb, customlistname);

            foreach (string masterpage in masterpages)
            {
                PublishFile(oWeb.GetFile(relativeUrl + "_catalogs/masterpage/" + masterpage));
            }

            applyMaster(oWeb, true, relativeUrl);

            if (oWeb.IsRootWeb)
            {
                SPWebCollection allWebs = oWeb.Site.AllWebs;
                // Each SPWeb yielded by AllWebs is opened for this loop and is disposed below. The
                // root web is disposed too, but it is skipped for changes because oWeb already
                // covers it.
                foreach (SPWeb childWeb in allWebs)
                {
                    if (!childWeb.IsRootWeb)
                    {
                        applyMaster(childWeb, true, relativeUrl);
                        childWeb.Update();
                    }
                    childWeb.Dispose();
                }
            }

            oWeb.Update();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWeb oWeb = (SPWeb)properties.Feature.Parent;
            string relativeUrl = oWeb.ServerRelativeUrl;
            if (!relativeUrl.EndsWith("/")) { relativeUrl += "/"; }

            RemoveList(oWeb, customlistname);
            applyMaster(oWeb, false, relativeUrl);

            if (oWeb.IsRootWeb)
            {
                SPWebCollection allWebs = oWeb.Site.AllWebs;
                foreach (SPWeb childWeb in allWebs)
                {
                    if (!childWeb.IsRootWeb)
                    {
                        string childRelativeUrl = childWeb.ServerRelativeUrl;
                        if (!childRelativeUrl.EndsWith("/")) { childRelativeUrl += "/"; }

                        applyMaster(childWeb, false, childRelativeUrl);
                        childWeb.Update();
                    }
                    childWeb.Dispose();
                }
            }

            // The webs are saved with their stock master pages before the custom files are
            // removed, so no web still refers to a deleted file.
            oWeb.Update();

            foreach (string masterpage in masterpages)
            {
                SPFile file = oWeb.GetFile(relativeUrl + "_catalogs/masterpage/" + masterpage);
                if (file.Exists)
                {
                    // A checked-out or draft file is checked in and published first. Any exception
                    // from Delete is ignored, and the loop moves on to the next file.
                    PublishFile(file);
                    try { file.Delete(); }
                    catch { }
                }
            }

            oWeb.Update();
        }

        /// <summary>
        /// Builds both master URLs from relativeUrl by template. For example, activating on
        /// template 90 sets MasterUrl to Custom.14.master and CustomMasterUrl to
        /// Custom.Search.master, while deactivating sets v4.master and minimal.master. The web is
        /// changed in memory only, and callers must call Update.
        /// </summary>
        public static void applyMaster(SPWeb web, bool activating, string relativeUrl)
        {
            String masterUrlPath;
            String customMasterUrlPath;

            if (activating)
            {
                masterUrlPath = relativeUrl + "_catalogs/masterpage/" + masterpages[0];
                customMasterUrlPath = relativeUrl + "_catalogs/masterpage/" + masterpages[0];

                if (web.WebTemplateId.ToString() == "2")
                {
                    masterUrlPath = relativeUrl + "_catalogs/masterpage/" + masterpages[1];
                    customMasterUrlPath = relativeUrl + "_catalogs/masterpage/" + masterpages[1];
                }
                else if (web.WebTemplateId.ToString() == "90" || web.WebTemplateId.ToString() == "50")
                {
                    customMasterUrlPath = relativeUrl + "_catalogs/masterpage/" + masterpages[2];
                }
            }
            else
            {
                masterUrlPath = relativeUrl + "_catalogs/masterpage/v4.master";
                customMasterUrlPath = relativeUrl + "_catalogs/masterpage/v4.master";

                if (web.WebTemplateId.ToString() == "2")
                {
                    masterUrlPath = relativeUrl + "_catalogs/masterpage/MWSDefaultv4.master";
                    customMasterUrlPath = relativeUrl + "_catalogs/masterpage/MWSDefaultv4.master";
                }
                else if (web.WebTemplateId.ToString() == "90" || web.WebTemplateId.ToString() == "50")
                {
                    customMasterUrlPath = relativeUrl + "_catalogs/masterpage/minimal.master";
                }
            }

            web.MasterUrl = masterUrlPath;
            web.CustomMasterUrl = customMasterUrlPath;
        }

        public static bool ListExists(SPWeb web, string listName)
        {
            // Does a case-sensitive, ordinal title match over every list. Callers use it to guard
            // the title indexer on web.Lists.
            return web.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, listName));
        }

        private void PublishFile(SPFile file)
        {
            // Level is read again after check-in, so a file that was just checked in still goes
            // through the draft step. It is approved where the library uses content approval and
            // published otherwise.
            if (file.Level == SPFileLevel.Checkout) file.CheckIn("", SPCheckinType.MajorCheckIn);
            if (file.Level == SPFileLevel.Draft)
            {
                if (file.DocumentLibrary.EnableModeration) file.Approve("");
                else file.Publish("");
            }
        }

        private void CheckinCustomList(SPWeb web, string listName)
        {
            if (ListExists(web, listName))
            {
                SPList list = web.Lists[listName];
                foreach (SPListItem item in list.Items)
                {
                    // Each item's Url is resolved to a file in the web and published.
                    SPFile file = web.GetFile(item.Url);
                    PublishFile(file);
                }
            }
        }

        private void RemoveList(SPWeb web, string listName)
        {
            // Items are checked in and published before the list is looked up and deleted.
            CheckinCustomList(web, listName);

            if (ListExists(web, listName))
            {
                SPList list = web.Lists[listName];
                if (list != null)
                {
                    list.Delete();
                }
            }
        }
    }
}
