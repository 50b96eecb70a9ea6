/*
 * Main window that ties the pad pages to a PadManager and switches between run mode and design
 * mode. At startup it applies stored settings and window placement, then loads a project: a .ljpad
 * file named on the command line, or else the project saved at the last exit. Pages are rebuilt as
 * tabs from PadManager.Pads whenever a project is created or loaded. Closing is a two-step
 * handshake: the first attempt is cancelled while a confirmation dialog runs, and the confirmed
 * second attempt stops the manager and stores config and project in user settings.
 */
using MeldeDor.Views;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Xml;
using OSC.NET;
using System.Windows.Documents;
using Application = System.Windows.Application;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Xml.Linq;
using static MahApps.Metro.Controls.Dialogs.DialogManager;
using MeldeDor.Models;
using System.Windows.Controls.Primitives;
using MeldeDor.Views.Config;
using System.Windows.Markup;
using MeldeDor.Properties;
using Grid = System.Windows.Controls.Grid;

namespace MeldeDor
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Set only after the exit dialog is confirmed, so the next Closing event is let through
        /// instead of cancelled.
        /// </summary>
        private bool m_isClosingConfirmed;

        /// <summary>
        /// Holds the same TabItems as pageTabControl, each with a PadView as content, so handlers
        /// can be detached and design mode pushed to every pad.
        /// </summary>
        private List<TabItem> m_padTabs = new List<TabItem>();

        /// <summary>
        /// Empty means no project file was given on the command line.
        /// </summary>
        private string m_projectToLoad = "";

        private PadManager m_padManager;

        private bool m_isInDesignMode;



        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
            this.WindowState = WindowState.Maximized;

            configBtn.PreviewMouseDown += configBtn_PreviewMouseDown;
            pageTabControl.SelectionChanged += pageTabControl_SelectionChanged;
            backgroundGrid.PreviewMouseDown += backgroundGrid_PreviewMouseDown;
            backgroundGrid.PreviewMouseMove += backgroundGrid_PreviewMouseMove;

            newBtn.Click += NewBtn_Click;
            saveBtn.Click += saveBtn_Click;
            loadBtn.Click += loadBtn_Click;
            configView.pagesView.deleteBtn.Click += deleteBtn_Click;
            Closing += MainWindow_Closing;
            quitBtn.Click += quitBtn_Click;



            // The label text carries the executing assembly's version number.
            versionBox.Content = string.Format("©2024 Jalromex inc. v.{0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            bool isNewInstall = false;
            try
            {
                // The manager must exist before loadConfig, which feeds it the stored
                // configuration.
                m_padManager = new PadManager();
                
                // Order matters!
                loadConfig();
                // A project named on the command line takes precedence over the one stored at the
                // last exit.
                processCommandLineArgs();
                if (m_projectToLoad != "")
                    loadProject(m_projectToLoad);
                else
                    loadLastProject();
                
                // When nothing was loaded, a fresh project is created and the window opens in
                // design mode so the user can start editing.
                if (m_padManager.Pads.Count == 0)
                {
                    m_padManager.newProject();
                    isNewInstall = true;           
                }


                configView.init(m_padManager.OSCInput, m_padManager.OSCOutput, m_padManager.NetworkManager, m_padManager);

                populate();

                m_padManager.start();


            }
            catch (Exception ex)
            {
                // If any startup step throws, the error is shown and the remaining steps are
                // skipped, but design mode is still applied below.
                MessageBox.Show(this, ex.Message, "Error initializing", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            setDesignMode(isNewInstall);
        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            makeSureWindowIsWithinScreenBounds(this);
        }

        /// <summary>
        /// Async so the window stays responsive while the MahApps dialog is open; nothing changes
        /// unless the user picks New.
        /// </summary>
        private async void NewBtn_Click(object sender, RoutedEventArgs e)
        {
            var res = await showConfirmMessage("Start Over?", "Do you want to start a new project?", "New");

            if (!res)
                return;

            try
            {
                m_padManager.newProject();
                populate();

            }
            catch(Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error creating new project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            var pad = pageTabControl.SelectedContent as PadView;
            if (pad == null || !await showConfirmMessage("Delete Page?", "Do you want to delete this page?", "Delete"))
                return;

            m_padManager.deletePad(pad.Pad);
            populate();
        }

        private void loadBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "MeldeDor (*.ljpad)|*.ljpad", Title = "Load a project", SupportMultiDottedExtensions = true };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // Errors while reading or parsing the file are reported inside loadProject, not here.
            loadProject(dlg.FileName);        
        }

        private void loadProject(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                // Only after the manager accepts the document are the tabs rebuilt; on failure the
                // old tabs stay on screen.
                m_padManager.load(doc);
                populate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error loading project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.SaveFileDialog { Filter = "MeldeDor (*.ljpad)|*.ljpad", Title = "Save your project", SupportMultiDottedExtensions = true};
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            try
            {
                XmlDocument doc = new XmlDocument();
                // The manager writes the project into the empty document, which is then written to
                // the chosen path.
                m_padManager.save(doc);
                doc.Save(dlg.FileName);

            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error saving project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }



        private void loadConfig()
        {
            var settings = Properties.Settings.Default;

            try
            {
                // On the first run where the flag is set, Settings.Upgrade is tried once; the flag
                // is then cleared and saved so later runs skip this block.
                if (settings.isNewInstall)
                {
                    try
                    {
                        settings.Upgrade();
                    }
                    catch (ConfigurationException) { }
                    settings.isNewInstall = false;
                    settings.Save();
                }


                // Config is stored as one XML string with a mandatory root element; an empty
                // string means nothing has been stored yet.
                if (settings.config != "")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(settings.config);

                    XmlNode root = XmlHelpers.getMandatoryChild(doc, "root");
                    
                    m_padManager.loadConfig(root);
                
                    
                    // The window placement element is optional, so a config without it keeps the
                    // maximized state set in the constructor.
                    var mw = XmlHelpers.getOptionalChild(root, "mainWindow");
                    if (mw != null)
                        loadWindowState(this, mw);                   
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error loading settings ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void saveConfig()
        {
            var settings = Properties.Settings.Default;
            try
            {

                XmlDocument doc = new XmlDocument();
                // Mirrors loadConfig: manager settings and a mainWindow element under one root,
                // saved as a single settings string.
                XmlNode root = XmlHelpers.createChild(doc, "root");

                m_padManager.saveConfig(root);
                var mw = XmlHelpers.createChild(root, "mainWindow");

                saveWindowState(this, mw);
                settings.config = doc.OuterXml;
                settings.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error saving settings ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void loadLastProject()
        {
            var settings = Properties.Settings.Default;
            try
            {
                // The project is stored in settings as XML text by saveProject on exit; an empty
                // string means there is nothing to restore.
                if (settings.project != "")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(settings.project);
                    m_padManager.load(doc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error loading last project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void saveWindowState(Window w, XmlNode node)
        {
            // All five attributes are written together because loadWindowState treats each of them
            // as mandatory.
            XmlHelpers.setAttribute(node, "fullscreen", w.WindowState == WindowState.Maximized);
            XmlHelpers.setAttribute(node, "x", w.Left);
            XmlHelpers.setAttribute(node, "y", w.Top);
            XmlHelpers.setAttribute(node, "width", w.Width);
            XmlHelpers.setAttribute(node, "height", w.Height);
        }

        private void loadWindowState(Window w, XmlNode node)
        {
            bool fullscreen = XmlHelpers.getMandatoryAttributeAsBool(node, "fullscreen");
            var l = XmlHelpers.getMandatoryAttributeAsDouble(node, "x");
            var t = XmlHelpers.getMandatoryAttributeAsDouble(node, "y");
            var wi = XmlHelpers.getMandatoryAttributeAsDouble(node, "width");
            var h = XmlHelpers.getMandatoryAttributeAsDouble(node, "height");

            w.Left = l;
            w.Top = t;
            w.Width = wi;
            w.Height = h;

            w.WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;
            // Manual startup location makes the window use the restored Left and Top instead of a
            // computed position.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
        }

        /// <summary>
        /// Pulls a window back onto a screen if its top-left corner lies outside it. The position
        /// is converted to device pixels, and Screen.FromPoint picks the screen for that corner.
        /// Left and top are each checked against that screen's bounds. For example, with one screen
        /// spanning 0 to 1920 and a stored left of 2500, left is reset to 0 while top stays. Only
        /// the corner is moved; the size is kept.
        /// </summary>
        public static void makeSureWindowIsWithinScreenBounds(Window w)
        {
            var source = PresentationSource.FromVisual(w);

            // Without a presentation source there is no device transform, which happens before the
            // window is shown, so nothing is adjusted.
            if (source == null || source.CompositionTarget == null)
                return;

            System.Windows.Rect windowRect = transform(new System.Drawing.Rectangle((int)w.Left, (int)w.Top, (int)w.Width, (int)w.Height), source.CompositionTarget.TransformToDevice);
            
            double l = windowRect.Left;
            double t = windowRect.Top;

            var wa = Screen.FromPoint(new System.Drawing.Point((int)l, (int)t)).Bounds;


            bool changed = false;

            if (l < wa.Left || l >= wa.Right)
            {
                changed = true;
                l = wa.Left;
            }

            if (t < wa.Top || t >= wa.Bottom)
            {
                changed = true;
                t = wa.Top;
            }

            if (changed)
            {
                // The corrected corner is converted back from device pixels to WPF units before
                // being assigned.
                System.Windows.Rect rect = transform(new System.Drawing.Rectangle((int)l, (int)t, (int)w.Width, (int)w.Height), source.CompositionTarget.TransformFromDevice);
                w.Left = rect.Left;
                w.Top = rect.Top;
            }
        }

        /// <summary>
        /// Maps a rectangle through a WPF matrix. The corner is transformed as a point, and width
        /// and height are passed through the same matrix as if they were a point.
        /// </summary>
        private static System.Windows.Rect transform(System.Drawing.Rectangle r, System.Windows.Media.Matrix tr)
        {
            Point tl = tr.Transform(new Point(r.Left, r.Top));
            Point br = tr.Transform(new Point(r.Width, r.Height));
            return new System.Windows.Rect(tl.X, tl.Y, br.X, br.Y);
        }

        private void saveProject()
        {
            var settings = MeldeDor.Properties.Settings.Default;
            try
            {

                XmlDocument doc = new XmlDocument();

                m_padManager.save(doc);

                settings.project = doc.OuterXml;
                settings.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error saving project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void quitBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The first close request is cancelled and the dialog is started; once confirmed, this
        /// handler runs again and saves before the window goes.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_isClosingConfirmed)
            {
                m_padManager.stop();
                saveConfig();
                // Saving the project into settings on every confirmed exit is what loadLastProject
                // restores at the next start.
                saveProject();
                return;
            }

            ShowConfirmationDialog();
            e.Cancel = true;
        }

        private async void ShowConfirmationDialog()
        {

            var res = await showConfirmMessage("Exit", "Do you really want to get out?", "Exit");
            if (!res)
                return;
     
            m_isClosingConfirmed = true;
            this.Close();
        }

        /// <summary>
        /// Returns true only when the affirmative button, labelled with okText, is chosen.
        /// </summary>
        public async Task<bool> showConfirmMessage(string title, string question, string okText)
        {
            var mySettings = new MetroDialogSettings()
            {        
                AffirmativeButtonText = okText
            };

            return await this.ShowMessageAsync(title, question, MessageDialogStyle.AffirmativeAndNegative, mySettings) == MessageDialogResult.Affirmative;
        }



        private void backgroundGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Outside design mode, mouse moves and presses that reach the background grid are
            // marked handled so they go no further.
            if (!m_isInDesignMode)
                e.Handled = true;
        }

        private void backgroundGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!m_isInDesignMode)
                e.Handled = true;
        }

    
        private void pageTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            PadView pad = null;

            TabItem item = pageTabControl.SelectedItem as TabItem;
            if(item != null)
                pad = item.Content as PadView;

            // Passes the PadView of the selected tab to the config panel, or null when no tab is
            // selected.
            configView.setPad(pad);
        }
    
        private void populate()
        {
            // Handlers are detached from the old PadViews before the tabs are discarded, so those
            // views stop updating tab headers.
            foreach (var tab in m_padTabs)
            {
                var pad = tab.Content as PadView;
                pad.TextChanged -= pad_TextChanged;
            }
            m_padTabs.Clear();

            pageTabControl.Items.Clear();
            

            foreach(var p in m_padManager.Pads)
            {
                PadView pad = new PadView(p);               
                pad.IsInDesignMode = m_isInDesignMode;
                TabItem tab = new TabItem();
  
                tab.Header = p.Text;
                tab.Content = pad;

                // The tab is stored in the pad's Tag so pad_TextChanged can find the header to
                // update.
                pad.Tag = tab;
                pad.TextChanged += pad_TextChanged;
     
                pageTabControl.Items.Add(tab);
                m_padTabs.Add(tab);
            }    
        }

        void pad_TextChanged(PadView pad)
        {
            var tab = pad.Tag as TabItem;
            // Text that is empty or only whitespace shows as "No Name"; other text is shown
            // untrimmed.
            tab.Header = pad.Text.Trim().Length> 0 ? pad.Text : "No Name";

        }
             

        private void configBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            // The password is asked only when entering design mode and a password is set; leaving
            // design mode never prompts.
            if (m_padManager.Password != string.Empty && !m_isInDesignMode)
            {
                EnterPasswordWindow pw = new EnterPasswordWindow(m_padManager.Password);                      
                pw.Owner = this;
                pw.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                bool? res = pw.ShowDialog();
                // Closing the password window without a true result leaves the mode unchanged.
                if (res != true)
                    return;
            }

            setDesignMode(!m_isInDesignMode);
        }

        private void setDesignMode(bool designMode)
        {
            // Design mode opens a 20-pixel splitter column and a 400-pixel config column and shows
            // full window chrome without staying on top. Run mode collapses both columns and
            // applies the manager's title bar, taskbar and topmost choices.
            if (designMode)
            {
                mainGrid.ColumnDefinitions.ElementAt(1).Width = new GridLength(20, GridUnitType.Pixel);
                mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(400, GridUnitType.Pixel);
                configView.Visibility = Visibility.Visible;
                gridSplitter.Visibility = Visibility.Visible;
                

                this.ShowTitleBar = this.ShowMinButton = this.ShowMaxRestoreButton = this.ShowCloseButton = true;
                

                this.IgnoreTaskbarOnMaximize = true;
                this.Topmost = false;
               
            }
            else
            {
                mainGrid.ColumnDefinitions.ElementAt(1).Width = new GridLength(0);
                mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0);
                configView.Visibility = Visibility.Collapsed;
                gridSplitter.Visibility = Visibility.Collapsed;

                this.ShowTitleBar = this.ShowMinButton = this.ShowMaxRestoreButton = this.ShowCloseButton = m_padManager.ShowTitlebar;

                // The manager's ShowTaskbar flag is inverted because MahApps expresses it as
                // ignoring the taskbar when maximized.
                this.IgnoreTaskbarOnMaximize = !m_padManager.ShowTaskbar;
                this.Topmost = m_padManager.TopMost;

            }

            // Only pads already in m_padTabs receive the flag, so populate must have run first.
            foreach(var tab in m_padTabs)
            {
                var pad = tab.Content as PadView;
                pad.IsInDesignMode = designMode;
            }

            configContainer.IsEnabled = designMode;
            configView.setDesignMode(designMode);
            m_isInDesignMode = designMode;
        }


        private void processCommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                // Index 0 is the executable path and is skipped; when several .ljpad arguments are
                // given, the last one wins, matched case-insensitively, so "a.ljpad B.LJPAD"
                // selects B.LJPAD.
                for(int i = 1; i < args.Length; ++i)
                {
                    if (args[i].EndsWith(".ljpad", StringComparison.OrdinalIgnoreCase))
                        m_projectToLoad = args[i];
                }  
            }
        }
    }
}
