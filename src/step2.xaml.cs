/*
 * Decrypts each selected file on a pool thread, then shows one result row per attempted file. The
 * key is the SHA-256 hash of the password. Each file's own trailer supplies the plaintext length
 * and the IV. The plaintext is written under the encrypted file's path minus its last extension.
 * Abort only sets a flag checked after each file, and the partial results are still shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MischaDecrypter
{
    /// <summary>
    /// Interaction logic for step2.xaml
    /// </summary>
    public partial class Step2 : UserControl
    {
        private MainWindow _parent;
        private bool       _running;
        private string[]   _files;

        public Step2(MainWindow parent, string[] files)
        {
            InitializeComponent();
            _parent  = parent;
            _files   = files;
        }

        private void DecryptPassword1_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Enabled only for a 16-character password that exactly matches the confirmation box.
            DecryptButton.IsEnabled = DecryptPassword1.Text.Length == 16 && DecryptPassword1.Text.Equals(DecryptPassword2.Text);
        }

        private void DecryptButton_Click(object sender, RoutedEventArgs e)
        {
            DecryptButton.Visibility = Visibility.Hidden;
            DecryptAbort.Visibility = Visibility.Visible;
            DecryptProgress.Visibility = Visibility.Visible;
            DecryptPassword1.IsEnabled = false;
            DecryptPassword2.IsEnabled = false;
            DecryptBackup.IsEnabled = false;
            _running = true;
            // SHA-256 always yields 32 bytes, so the key is 256 bits; non-ASCII characters become
            // question marks before hashing.
            byte[] hash   = new SHA256Managed().ComputeHash(Encoding.ASCII.GetBytes(DecryptPassword1.Text));
            // With the backup box unchecked, each encrypted file is deleted after it decrypts
            // without an exception.
            bool   deleteEncrypted = !DecryptBackup.IsChecked.Value;
            DecryptProgress.Maximum = _files.Count();
            DecryptProgress.Value = 0;
            ThreadPool.QueueUserWorkItem(info =>
            {
                List<ResultItem> result = new List<ResultItem>();
                foreach (string file in _files)
                {
                    // Directories and missing paths produce no result row and no progress tick.
                    if (Directory.Exists(file))
                        continue;
                    if (!File.Exists(file))
                        continue;
                    try
                    {
                        using (BinaryReader br = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read)))
                        {
                            br.BaseStream.Seek(-1, SeekOrigin.End);
                            byte size = br.ReadByte();
                            // A file too short for its declared trailer becomes an error row
                            // through the catch below.
                            if (br.BaseStream.Length < size + 1)
                                throw new EndOfStreamException();
                            // Trailer read from the end: 4-byte plaintext length, 16-byte IV, size
                            // bytes, then the size byte. Example: a size of 10 moves to 31 bytes
                            // before the end.
                            br.BaseStream.Seek((20 + size + 1) * -1, SeekOrigin.End);
                            int fileSize = br.ReadInt32();
                            byte[] vector = new byte[16];
                            br.Read(vector, 0, 16);
                            br.BaseStream.Seek(0, SeekOrigin.Begin);
                            // Decryption starts at byte 0, and only fileSize bytes are written.
                            // "report.docx.xyz123" becomes "report.docx", and any existing file of
                            // that name is overwritten.
                            using (RijndaelManaged rijndael = new RijndaelManaged()
                            {
                                Key = hash,
                                IV = vector,
                                Mode = CipherMode.CBC,
                                Padding = PaddingMode.Zeros,
                            })
                            using (CryptoStream decrypt = new CryptoStream(br.BaseStream, rijndael.CreateDecryptor(hash, vector), CryptoStreamMode.Read))
                            using (BinaryWriter bw = new BinaryWriter(File.Open(file.Replace(Path.GetExtension(file), ""), FileMode.Create, FileAccess.ReadWrite)))
                                for (int i = 0; i < fileSize; i += 1024)
                                {
                                    // Chunks are 1024 bytes with the last one trimmed: a length of
                                    // 2500 writes 1024, 1024, then 452 bytes.
                                    byte[] data = new byte[1024];
                                    decrypt.Read(data, 0, Math.Min(1024, fileSize - i));
                                    bw.Write(data, 0, Math.Min(1024, fileSize - i));
                                }
                        }
                        if (deleteEncrypted)
                            File.Delete(file);
                        result.Add(new ResultItem()
                        {
                            Filename = Path.GetFileName(file).Replace(Path.GetExtension(file), ""),
                            Result = "Success"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any exception while opening, reading, writing or deleting becomes an
                        // error row named without the last extension.
                        result.Add(new ResultItem()
                        {
                            Filename = Path.GetFileNameWithoutExtension(file),
                            Result = "Error: " + ex.Message
                        });
                    }
                    // The bar advances once per attempted file, on the UI thread.
                    this.Dispatcher.Invoke(() => DecryptProgress.Value += 1);
                    // Abort takes effect only here, after the current file is complete.
                    if (!_running)
                        break;
                }
                // The results step opens whether the loop finished or was aborted.
                this.Dispatcher.Invoke(() => _parent.ShowStep(new Step3(_parent, result.ToArray())));
            });
        }

        private void DecryptAbort_Click(object sender, RoutedEventArgs e)
        {
            _running = false;
        }
    }
}
