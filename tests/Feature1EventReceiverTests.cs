/*
 * These xUnit tests run the feature receiver against a three-web site from Program.BuildSite: a
 * root with template 1 and subsites with templates 2 and 90. They check each web's master URLs,
 * the publish level of gallery and theme files, and what deactivation deletes. xUnit creates a new
 * class instance for each test, so every test starts from a fresh site.
 */
using System.Linq;
using CustomTheme.Example;
using CustomTheme.Features.Feature1;
using Microsoft.SharePoint;
using Xunit;

namespace CustomTheme.Tests
{
    public class Feature1EventReceiverTests
    {
        const string Gallery = "_catalogs/masterpage/";
        readonly SPWeb[] webs = Program.BuildSite("/:1", "/meeting:2", "/search:90").AllWebs.ToArray();
        readonly Feature1EventReceiver receiver = new Feature1EventReceiver();

        static SPFeatureReceiverProperties On(SPWeb web)
        {
            return new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = web } };
        }

        static void AssertMasters(SPWeb web, string masterUrl, string customMasterUrl)
        {
            Assert.Equal(masterUrl, web.MasterUrl);
            Assert.Equal(customMasterUrl, web.CustomMasterUrl);
        }

        static void AssertPublished(SPWeb web, SPList list)
        {
            // Level throws for a missing file, so this also fails if any listed file is gone. Item
            // URLs are relative to the web, so GetFile prefixes them with the web's URL.
            Assert.All(list.Items, item => Assert.Equal(SPFileLevel.Published, web.GetFile(item.Url).Level));
        }

        [Fact]
        public void ActivatingOnRootSetsEveryWebFromRootGalleryAndPublishes()
        {
            string root = "/" + Gallery;

            receiver.FeatureActivated(On(webs[0]));

            // Template 2 is expected to use the meetings page for both masters, and template 90 to
            // use the search page as its custom master only.
            AssertMasters(webs[0], root + "Custom.14.master", root + "Custom.14.master");
            AssertMasters(webs[1], root + "Custom.Meetings.master", root + "Custom.Meetings.master");
            AssertMasters(webs[2], root + "Custom.14.master", root + "Custom.Search.master");
            // The root gallery requires approval, so in the stub a checked-out page reaches
            // Published only through check-in followed by Approve; Publish alone leaves it a
            // draft.
            AssertPublished(webs[0], webs[0].Lists["Master Page Gallery"]);
            AssertPublished(webs[0], webs[0].Lists["CustomThemeList"]);
        }

        [Fact]
        public void DeactivatingOnRootRestoresStockMastersFromEachGalleryAndRemovesTheTheme()
        {
            receiver.FeatureActivated(On(webs[0]));

            receiver.FeatureDeactivating(On(webs[0]));

            AssertMasters(webs[0], "/" + Gallery + "v4.master", "/" + Gallery + "v4.master");
            AssertMasters(webs[1], "/meeting/" + Gallery + "MWSDefaultv4.master", "/meeting/" + Gallery + "MWSDefaultv4.master");
            AssertMasters(webs[2], "/search/" + Gallery + "v4.master", "/search/" + Gallery + "minimal.master");
            Assert.False(Feature1EventReceiver.ListExists(webs[0], "CustomThemeList"));
            // Three items means only the stock pages remain. The stub refuses to delete a page
            // still set as any web's master, so this also needs the masters reset first.
            Assert.Equal(3, webs[0].Lists["Master Page Gallery"].Items.Count());
        }

        [Fact]
        public void SubsiteUsesItsOwnGalleryAndKeepsAPageStillInUse()
        {
            string own = "/meeting/" + Gallery;
            SPDocumentLibrary gallery = (SPDocumentLibrary)webs[1].Lists["Master Page Gallery"];
            // This gallery has no moderation, so check-in or Publish alone takes these pages to
            // Published.
            gallery.Add("Custom.14.master", SPFileLevel.Checkout);
            gallery.Add("Custom.Meetings.master", SPFileLevel.Draft);
            gallery.Add("Custom.Search.master", SPFileLevel.Draft);

            receiver.FeatureActivated(On(webs[1]));

            AssertMasters(webs[1], own + "Custom.Meetings.master", own + "Custom.Meetings.master");
            AssertMasters(webs[0], null, null);
            AssertMasters(webs[2], null, null);
            AssertPublished(webs[1], gallery);

            // This points another web at one of the meeting pages, so that page is still in use
            // when deactivation runs.
            webs[2].CustomMasterUrl = own + "Custom.Search.master";
            receiver.FeatureDeactivating(On(webs[1]));

            AssertMasters(webs[1], own + "MWSDefaultv4.master", own + "MWSDefaultv4.master");
            string[] left = { "v4.master", "MWSDefaultv4.master", "minimal.master", "Custom.Search.master" };
            // Cutting the gallery prefix from each relative item URL leaves the page name, such as
            // "v4.master". Assert.Equal also checks the order.
            Assert.Equal(left, gallery.Items.Select(item => item.Url.Substring(Gallery.Length)));
        }

        [Fact]
        public void ListExistsMatchesTheExactTitleOnly()
        {
            Assert.True(Feature1EventReceiver.ListExists(webs[0], "CustomThemeList"));
            Assert.False(Feature1EventReceiver.ListExists(webs[0], "customthemelist"));
        }
    }
}
