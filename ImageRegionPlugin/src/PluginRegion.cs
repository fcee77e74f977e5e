/*
 * Registers the image region with the host by supplying new Image regions, one insert menu button,
 * the XML tag name and a clipboard format, and by declaring the host dependency. The arrays behind
 * Dependences, MenuItems and DragAndDropFileTypes stay null until Initialize runs, so it must be
 * called before those properties are read.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalviMex;
using TalviMex.Control;
using TalviMex.Manager;
using System.Drawing;

namespace ImageRegionPlugin
{
    public class PluginRegion : IPluginCustomRegion
    {
        #region IPluginCustomRegion Members
        public RegionBase CreateNew()
        {
            return new Image();
        }

        public DragAndDropFileType[] DragAndDropFileTypes
        {
            get { return dragAndDropFileTypes; }
        }

        public MenuButton[] GetContextMenuItems(MenuContext context)
        {
            // No context menu entries are offered in any context.
            return new MenuButton[] { };
        }

        public string TagName
        {
            get { return tagName; }
        }

        public MenuButton[] MenuItems
        {
            get { return menuButtons; }
        }

        #endregion

        #region IPluginCustomRegion Members


        string[] IPluginCustomRegion.SupportedClipboardFormats
        {
            // Only Unicode text is listed as a supported clipboard format.
            get { return new string[] { DataFormats.UnicodeText }; }
        }


        #endregion


        #region IPlugin Members

        public AssemblyInfo[] Dependences
        {
            get
            {
                return dependences;
            }
        }

        #endregion

        string tagName = "image";

        AssemblyInfo[] dependences;
        MenuButton[] menuButtons;

        DragAndDropFileType[] dragAndDropFileTypes;

        /// <summary>
        /// The menu button hands the host a new, empty Image region to insert.
        /// </summary>
        private void InsertImageRegionHolder(MenuButtonArgs args)
        {
            args.CurrentRegion = new Image();
        }
        #region IPlugin Members

        public void Initialize()
        {
            // This declares TalviMex Studio 0.95 as the required host version.
            dependences = new AssemblyInfo[] {
                new AssemblyInfo("TalviMex Studio", new Version("0.95"), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };



            // An empty array means no dropped file types are claimed.
            dragAndDropFileTypes = new DragAndDropFileType[0];

            // The button caption is Russian when the host language code is RUS and English
            // otherwise.
            MenuButton imageButton = new MenuButton(GlobalParams.CurLang3Letter == "RUS" ? "Образ" : "Image", InsertImageRegionHolder);
            imageButton.Behavior = MenuButtonBehavior.NotPatchParseQueue;

            menuButtons = new MenuButton[] { imageButton};

        }


		#endregion


        #region IDisposable Members

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

    }
}
