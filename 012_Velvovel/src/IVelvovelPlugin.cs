/*
 * Adds a toolbar button with a badge for the plugin entry that opens WebVelvovel, and keeps the
 * badge text in step with that entry's custom infos. VelvovelEntry looks the entry up among all
 * registered entries. The InsertMessageBubble overloads walk a form's control tree depth first and
 * stop at the first VToolStrip that takes the button. Clicking the button launches the entry on
 * the main window, and a CustomInfos handler rewrites the badge; that handler is detached when the
 * form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using MelnoBex;

namespace Velvovel
{
    /// <summary>
    /// Plugin that owns no menu entries of its own; it finds the entry that opens WebVelvovel and
    /// adds a toolbar button with a badge for it.
    /// </summary>
    public class IVelvovelPlugin : PlugIns.Plugin
    {
        private static PlugIns.PluginEntry _VelvovelEntry;
        public static PlugIns.PluginEntry VelvovelEntry
        {
            get
            {
                // The lookup is cached only once it finds a match, so while no entry opens
                // WebVelvovel every get walks the whole list again.
                if (IVelvovelPlugin._VelvovelEntry == null)
                {
                    var entries = PlugIns.PluginManager.DefaultManager.GetAllEntries();
                    foreach (PlugIns.PluginEntry ent in entries)
                    {
                        // The match compares the exact type, so an entry whose CallEntry is a
                        // subclass of WebVelvovel is not found.
                        if (ent.CallEntry == typeof(WebVelvovel))
                        {
                            IVelvovelPlugin._VelvovelEntry = ent;
                            break;
                        }
                    }
                }

                return IVelvovelPlugin._VelvovelEntry;
            }
        }

        protected override string GetSpecificsNeed()
        {
            return "Velvovel";
        }

        protected override string GetName()
        {
            return "VelvovelPuce";
        }

        protected override PlugIns.PluginEntry[] GetEntries()
        {
            PlugIns.PluginEntry[] ret = null;

            // An empty array means this plugin adds no menu or task entries of its own.
            ret = new PlugIns.PluginEntry[0];
            return ret;
        }



        /// <summary>
        /// Scans the form's top-level controls in order and returns true as soon as one toolbar
        /// takes the button. It returns false when no toolbar was found or when VelvovelEntry is
        /// null.
        /// </summary>
        public static bool InsertMessageBubble(VForm parentForm)
        {
            foreach (Control item in parentForm.Controls)
            {
                // The explicit cast picks the VToolStrip overload at compile time; without it,
                // every control would go to the Control overload and no button would ever be
                // inserted.
                if (item is VToolStrip ? InsertMessageBubble(parentForm, item as VToolStrip) : InsertMessageBubble(parentForm, item))
                    return true;
            }
            return false;
        }

        public static bool InsertMessageBubble(VForm parentForm, Control ctrl)
        {
            var ret = false;
            foreach (Control item in ctrl.Controls)
            {
                if (item is VToolStrip)
                {
                    ret = InsertMessageBubble(parentForm, item as VToolStrip);
                }
                else
                    ret = InsertMessageBubble(parentForm, item);

                // Stopping at the first success means only one toolbar per form gets the button,
                // even when the form holds several.
                if (ret)
                    return true;
            }

            return false;
        }

        public static bool InsertMessageBubble(VForm parentForm, VToolStrip toolstripbar)
        {
            PlugIns.PluginEntry intranet = IVelvovelPlugin.VelvovelEntry;


            // Returns false so the caller goes on to the next toolbar; without an entry that opens
            // WebVelvovel no button is added anywhere.
            if (intranet == null)
                return false;

            VToolStripButton cdeButton = new VToolStripButton();
            // 
            // cdeButton
            // 
            cdeButton.Text = LoadPack.Translate("MarketPlace");
            cdeButton.Image = LoadPack.Images("rss32");
            cdeButton.ImageAlign = ContentAlignment.TopCenter;
            cdeButton.TextAlign = ContentAlignment.BottomCenter;
            cdeButton.TextImageRelation = TextImageRelation.ImageAboveText;
            cdeButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            cdeButton.PuceText = "";
            cdeButton.PuceColor = Color.Crimson;
            cdeButton.PuceTextColor = Color.White;
            cdeButton.Click += delegate(object snd, EventArgs e)
            {
                intranet.Launch(WindowsManager.Manager.MainWindow);
            };

            // The closure captures cdeButton so each form updates its own button. A null args
            // clears the badge text.
            PlugIns.PluginEntry.CustomInfosEventHandler cde_DisplayInfo = delegate(PlugIns.PluginEntry pluginEntry, PlugIns.PluginEntry.CustomInfosEventArgs args)
            {
                cdeButton.PuceText = args == null ? "" : args.TextInfos;
                cdeButton.Invalidate();
            };
            intranet.CustomInfos += cde_DisplayInfo;

            // Both items go in at index 0, so inserting the separator first leaves the button
            // leftmost with the separator right after it.
            toolstripbar.Items.Insert(0, new ToolStripSeparator());
            toolstripbar.Items.Insert(0, cdeButton);

            // The entry is cached statically and outlives the form, so without this unsubscribe it
            // would keep calling the handler of a closed form's button.
            parentForm.FormClosed += delegate(object sender, FormClosedEventArgs e)
            {
                intranet.CustomInfos -= cde_DisplayInfo;
            };

            // The handler is already attached here, so any infos the entry reposts reach this new
            // button straight away.
            intranet.RepostCustomInfos();

            return true;
        }

        protected override void OnInitialization()
        {
            base.OnInitialization();
        }
    }
}
