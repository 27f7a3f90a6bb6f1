using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

namespace C1LicenseActivation {
	// Displays a list containing installed keys, where the left column displays the key, 
	// and the right lists the matching product.
	public class QueryKeys : Form {
        private Form1 _form1;

        // Width of the left column, i.e. the key.
        private int _keySkuWidth;

        // Cached details of the keys.
        private static List<string> _keys = null;

        // Whether the current keys were cached while the SHIFT key was held
        private static bool _isShiftKey;

        // Required designer variable.
        private IContainer components = null;
        private ListBox keysList;

        public QueryKeys(Control parent) {
            InitializeComponent();
            // Taken before any resizing, so widening in InitializeKeys never moves the second
            // column.
            _keySkuWidth = Width / 2;

            // List the keys before we create the dialog.
            RetrieveKeyDetails();

            _form1 = parent.TopLevelControl as Form1;

            // Copy the font from the parent so that our widths are caluclated correctly.
            keysList.Font = parent.Font;
            InitializeKeys();

            // We want to appear immediately underneath the TextBox.
            Point parentPos = parent.PointToScreen(Point.Empty);
            // Moving down by the parent's height puts our top edge at its bottom edge.
            parentPos.Offset(0, parent.Height);
            Location = parentPos;
        }

        void QueryKeys_Activated(Object sender, EventArgs e) {
            keysList.BeginUpdate();

            foreach (String key in RetrieveKeyDetails()) {
                // The list is Sorted, so rows appear in key order.
                keysList.Items.Add(key);
            }

            keysList.EndUpdate();
        }
		
		// Returns the installed keys, optionally followed by the keys read from the machine data.
		public static string[] GetInstalledKeys(Boolean withGCData = false)
		{
			// Check machine keys
			string[] machineKeys = null;
			if (withGCData) {
				Activation activation = new Activation();
				activation.LoadInstalledKeys();
				machineKeys = activation.GetKeyNames();
			}
			string[] keys = null;

			List<string> keysList = QueryKeys.RetrieveKeyDetails();
			// The returned list is the cached one itself. Dropping the cache makes the next call
			// rebuild it, so the machine keys added below never stay in it.
			QueryKeys._keys = null;
			if (withGCData && machineKeys != null) {
				keysList.AddRange(machineKeys);
			}
			if (keysList != null) {
				keys = keysList.ToArray();
			}
			return keys;
		}
		
        // Returns the cached list, filling it if the details are stale.  Each element holds
        // the key followed by the name of its product.
        internal static List<String> RetrieveKeyDetails() {
            Boolean shiftDown = Environment.UserInteractive && ((ModifierKeys & Keys.Shift) == Keys.Shift);
            // The cache is rebuilt whenever the SHIFT state differs from the one it was built
            // under, so holding SHIFT while opening shows the unfiltered list. Outside an
            // interactive session SHIFT always counts as up.
            if (_keys == null || shiftDown != _isShiftKey) {
                _isShiftKey = shiftDown;
                _keys = new List<String>();
                var registeredIds = new List<string>();
                String markedKey;

                // Collect the ids of the registered products.
                try {
                    // Any failure here leaves the id list empty, so no keys are listed.
                    RegistryKey root = Registry.ClassesRoot.OpenSubKey(StringResolver.LookupString(39988));
                    if (root != null) {
                        String[] subKeyNames = root.GetSubKeyNames();
                        root.Close();
                        root = null;
                        if (subKeyNames != null && subKeyNames.Length != 0) {
                            foreach (String subKeyName in subKeyNames) {
                                registeredIds.Add(subKeyName.ToLower());
                            }
                        }
                    }
                } catch {
                }

                List<Product> products = Product.Products;
                markedKey = null;
                foreach (Product product in products) {
                    // Both sides are lower-cased, making the id match case-insensitive.
                    if (registeredIds.Contains(product.Id.ToString().ToLower())) {
						// A product whose key cannot be read is skipped.
						try {
							LicenseKey licenseKey = LicenseKey.FromProductId(product.Id);
							String productName = product.Name;
							String keyText = licenseKey.KeyValue;
							if (keyText.StartsWith(StringResolver.LookupString(39997), StringComparison.OrdinalIgnoreCase)) {
								markedKey = licenseKey.KeyValue;
							}
							// Split(';') later takes the key from [0] and the product name from
							// [1], so this separator must yield exactly that split.
							_keys.Add(keyText + StringResolver.LookupString(39992) + productName);
						} catch {
						}
                    }
                }

                // Unless SHIFT is held, drop the keys that match the marked key.
                if (markedKey != null && !shiftDown) {
                    // The ids are no longer needed, so this list is reused to collect the kept
                    // entries.
                    registeredIds.Clear();
                    foreach (String key in _keys) {
                        // Keep the marked key itself, plus every entry whose characters 2–6 or
                        // 11–21 differ from it (case-insensitive). Entries matching it on both
                        // ranges are dropped.
                        if (key.StartsWith(StringResolver.LookupString(39997), StringComparison.OrdinalIgnoreCase)
                            || String.Compare(markedKey, 2, key, 2, 5, true) != 0
                            || String.Compare(markedKey, 11, key, 11, 11, true) != 0) {
                            registeredIds.Add(key);
                        }
                    }
                    _keys = registeredIds;
                }
            }
            return _keys;
        }

        void InitializeKeys() {
            Font font = keysList.Font;
            Int32 width = 0;

            using (Graphics g = keysList.CreateGraphics()) {
                // Use the widest label for calculating the total width.
                foreach (String key in _keys) {
                    String value = key.Split(';')[1];
                    SizeF size = g.MeasureString(value, font);
                    // For example, 225 plus a measured name of 180.3 gives 406.
                    Int32 fullWidth = (Int32)Math.Ceiling(_keySkuWidth + size.Width);
                    if (fullWidth > width) {
                        width = fullWidth;
                    }
                }
            }

            // Increase our width (and so the ListBox) if the content is oversized.
            if (width > ClientSize.Width) {
                // With the list margin of 3+3, the client width becomes the content width plus 10.
                Int32 newWidth = width + 4 + keysList.Margin.Horizontal;
                ClientSize = new Size(newWidth + Padding.Horizontal, ClientSize.Height);
            }
        }

        void keysList_DrawItem(Object sender, DrawItemEventArgs e) {
            // Get the text and split the key so that we can draw it twice, as two columns.
            if (e.Index >= 0 && e.Index < keysList.Items.Count) {
                String text = keysList.Items[e.Index] as String;
                if (text != null) {
                    Font font = keysList.Font;
                    String[] parts = text.Split(';');
                    using (Brush textBrush = new SolidBrush(e.ForeColor))
                    using (StringFormat sf = new StringFormat()) {
                        sf.LineAlignment = StringAlignment.Center;

                        e.DrawBackground();

                        Rectangle rect = e.Bounds;
                        e.Graphics.DrawString(parts[0], font, textBrush, rect, sf);

                        rect.Offset(_keySkuWidth, 0);
                        e.Graphics.DrawString(parts[1], font, textBrush, rect, sf);
                    }
                }
            }
        }

        private void keysList_DoubleClick(Object sender, EventArgs e) {
            OK();
        }

        /// <summary>
        /// Losing focus, e.g. clicking elsewhere, dismisses the list as a cancel.
        /// </summary>
        private void QueryKeys_Deactivate(Object sender, EventArgs e) {
            Cancel();
        }

        private void QueryKeys_KeyDown(Object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                OK();
            } else if (e.KeyCode == Keys.Escape) {
                Cancel();
            }
        }

        private void OK() {
            DialogResult = DialogResult.OK;
            // Enter with nothing selected still closes with OK but leaves the key unchanged.
            if (keysList.SelectedIndex >= 0) {
                // Passing back the text always from the first column.
                String[] arr = (keysList.SelectedItem as String).Split(';');
                _form1.Key = arr[0];
            }
            Close();
        }

        private void Cancel() {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.keysList = new System.Windows.Forms.ListBox();
            this.SuspendLayout();

            // 
            // keysList
            // 
            this.keysList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.keysList.DrawMode = DrawMode.OwnerDrawFixed;
            this.keysList.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
                ((byte)(0)));
            this.keysList.FormattingEnabled = true;
            this.keysList.IntegralHeight = false;
            this.keysList.Location = new System.Drawing.Point(0, 0);
            this.keysList.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.keysList.Name = "keysList";
            this.keysList.Size = new System.Drawing.Size(435, 150);
            this.keysList.Sorted = true;
            this.keysList.TabIndex = 0;
            this.keysList.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.keysList_DrawItem);
            this.keysList.DoubleClick += new System.EventHandler(this.keysList_DoubleClick);
            this.keysList.KeyDown += new System.Windows.Forms.KeyEventHandler(this.QueryKeys_KeyDown);

            // 
            // QueryKeys
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 150);    /* Initial size, but will scale */
            this.Controls.Add(this.keysList);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QueryKeys";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Key Chooser";
            this.TopMost = true;
            this.Activated += new System.EventHandler(this.QueryKeys_Activated);
            this.Deactivate += new System.EventHandler(this.QueryKeys_Deactivate);
            this.ResumeLayout(false);
        }

        #endregion
    }
 }
