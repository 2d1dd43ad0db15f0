/*
 * Gathers the paths of encrypted files, either by drag-and-drop and a file dialog or by a
 * background scan of every ready drive, and hands them to the decryption step. Starting a scan
 * locks the controls, bumps a search counter and queues a recursive walk on a pool thread. Abort
 * unlocks the controls and clears _locked. The walk checks that flag and the counter between
 * directories, so a cancelled or superseded scan ends early and never navigates.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MischaDecrypter
{
    /// <summary>
    /// Interaction logic for step1.xaml
    /// </summary>
    public partial class Step1 : UserControl
    {
        private MainWindow _parent;
        private bool       _locked;
        /// <summary>
        /// Each scan start increments this. A worker keeps its own number and stops once a newer
        /// scan has begun, so Abort followed by a quick restart leaves only the latest walk able to
        /// navigate.
        /// </summary>
        private int        _search;

        public Step1(MainWindow parent)
        {
            InitializeComponent();
            this._parent = parent;
        }

        private void GroupBox_Drop(object sender, DragEventArgs e)
        {
            // Non-file drops, and drops during a scan, add nothing. Dropped directories are kept
            // as entries and are skipped later by the decryption step.
            if ((e.Data.GetDataPresent(DataFormats.FileDrop)) && (!_locked))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (string file in files)
                    DropList.Items.Add(file);
            }
            this.DropButton.IsEnabled = DropList.Items.Count > 0;
        }

        private void SearchStart_Click(object sender, RoutedEventArgs e)
        {
            SearchStart.Visibility = Visibility.Hidden;
            SearchAbort.Visibility = Visibility.Visible;
            SearchProgress.Visibility = Visibility.Visible;
            SearchExtension.IsEnabled = false;
            DropList.IsEnabled = false;
            DropList.AllowDrop = false;
            DropButton.IsEnabled = false;
            DropLink.IsEnabled = false;
            _locked = true;
            int search = ++_search;
            // An empty box gives "*.*", which makes FindFiles check each file's trailer instead of
            // matching names; "abc" gives "*.abc".
            string extension = "*." + (string.IsNullOrEmpty(SearchExtension.Text) ? "*" : SearchExtension.Text);
            // The drive scan runs on a pool thread; clearing _locked through Abort, or a newer
            // search, makes it stop after the current directory.
            ThreadPool.QueueUserWorkItem(info =>
            {
                List<string> files = new List<string>();
                DriveInfo[]  roots = DriveInfo.GetDrives();
                foreach (DriveInfo drive in roots.Where(x => x.IsReady))
                {
                    files.AddRange(FindFiles(drive.RootDirectory.ToString(), extension, search));
                    if (!_locked || search != _search)
                        break;
                }
                // Navigates on the UI thread only if the scan was neither aborted nor replaced;
                // otherwise the collected list is discarded.
                if (_locked && search == _search)
                    this.Dispatcher.Invoke(() => _parent.ShowStep(new Step2(_parent, files.ToArray())));
            });
        }

        /// <summary>
        /// Depth-first: subdirectory matches come before the files of path itself. Exceptions while
        /// listing, such as access denied, just drop that part and the walk goes on.
        /// </summary>
        private List<string> FindFiles(string path, string extension, int search)
        {
            List<string> result = new List<string>();
            try
            {
                foreach (string dir in Directory.GetDirectories(path))
                {
                    result.AddRange(FindFiles(dir, extension, search));
                    if (!_locked || search != _search)
                        break;
                }
            }
            catch { ;}
            try
            {
                if (extension.Equals("*.*"))
                {
                    string[] files = Directory.GetFiles(path, extension);
                    foreach (string file in files)
                    {
                        try
                        {
                            using (BinaryReader br = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read)))
                            {
                                br.BaseStream.Seek(-1, SeekOrigin.End);
                                // The last byte gives the trailer length; a file shorter than that
                                // length plus one is skipped.
                                byte size = br.ReadByte();
                                if (br.BaseStream.Length < size + 1)
                                    continue;
                                // Example: a last byte of 10 moves to 9 bytes before the end, and
                                // the next 6 characters must equal the final extension, so
                                // "notes.txt.xyz123" matches when they read "xyz123".
                                br.BaseStream.Seek((size - 1) * -1, SeekOrigin.End);
                                char[] data = new char[6];
                                br.Read(data, 0, 6);
                                if (file.EndsWith("." + new string(data)))
                                    result.Add(file);
                            }
                        }
                        catch { ;}
                    }
                }
                else
                    result.AddRange(Directory.GetFiles(path, extension));
            }
            catch { ;}
            return result;
        }

        private void SearchAbort_Click(object sender, RoutedEventArgs e)
        {
            SearchStart.Visibility = Visibility.Visible;
            SearchAbort.Visibility = Visibility.Hidden;
            SearchProgress.Visibility = Visibility.Hidden;
            SearchExtension.IsEnabled = true;
            DropList.IsEnabled = true;
            DropList.AllowDrop = true;
            DropButton.IsEnabled = DropList.Items.Count > 0;
            DropLink.IsEnabled = true;
            // The running walk sees this at its next check, stops, and does not open the
            // decryption step.
            _locked = false;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = true,
                Title = "Select encrypted files"
            };
            if (dialog.ShowDialog() == true)
                foreach (string file in dialog.FileNames)
                    DropList.Items.Add(file);
            this.DropButton.IsEnabled = DropList.Items.Count > 0;
        }

        private void DropButton_Click(object sender, RoutedEventArgs e)
        {
            List<string> files = new List<string>();
            foreach (var item in DropList.Items)
                files.Add(item.ToString());
            _parent.ShowStep(new Step2(_parent, files.ToArray()));
        }
    }
}
