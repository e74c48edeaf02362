/*
 * A sheet for adding or editing one name/value tag. A constructor fixes the mode and the starting
 * values before the nib loads, and AwakeFromNib copies those values into the text fields and hooks
 * up the buttons. Either button ends the sheet. The owner reads Name, Value, IsChanged and
 * IsCanceled after the sheet has ended, and they keep their starting values until OK or Cancel
 * runs.
 */
using System;

using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
    [Register("EditTagController")]
    public partial class EditTagController : NSWindowController {
        #region Constructors

        // Called when created from unmanaged code
        public EditTagController(NativeHandle handle) : base (handle) {
            Initialize ();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public EditTagController (NSCoder coder) : base (coder){
            Initialize ();
        }

        // A new tag
        public EditTagController() : base ("EditTag") {
            this.ReadOnly = false;
            this.IsNew = true;
            // A new tag starts from empty originals, so any name OK accepts differs from "" and
            // makes IsChanged true.
            this.OriginalName = this.Name = "";
            this.OriginalValue = this.Value = "";
            this.IsChanged = false;
            this.IsCanceled = false;

            Initialize ();
        }

        // An existing tag: its name stays as it is, only the value may change (none when readOnly)
        public EditTagController(string name, string value, bool readOnly) : base ("EditTag") {
            this.ReadOnly = readOnly;
            this.IsNew = false;
            // Null arguments become empty strings, so the text fields and the comparison in
            // HandleOk never see null.
            this.OriginalName = this.Name = (name != null) ? name : "";
            this.OriginalValue = this.Value = (value != null) ? value : "";
            this.IsChanged = false;
            this.IsCanceled = false;

            Initialize ();
        }

        void Initialize () {
        }
        #endregion

        public override void AwakeFromNib ()
        {
            // The name can be typed only for a new tag that is not read-only, so an existing tag's
            // name stays fixed.
            txtName.Enabled = IsNew && !ReadOnly;
            txtValue.Enabled = !ReadOnly;

            btnOk.Activated += this.HandleOk;
            btnCancel.Activated += this.HandleCancel;

            txtName.StringValue = Name;
            txtValue.StringValue = Value;
        }

        void HandleCancel(object sender, EventArgs e) {
            this.IsChanged = false;
            this.IsCanceled = true;
            // Ending through SheetParent means this window has to be shown as a sheet of another
            // window.
            this.Window.SheetParent.EndSheet(this.Window);
        }

        void HandleOk(object sender, EventArgs e) {
            // When read-only, the fields are not read, so Name and Value keep their starting
            // values and IsChanged comes out false.
            if (!ReadOnly) {
                string name = this.txtName.StringValue.Trim();
                // The name is trimmed first, so a name of only spaces counts as empty, and the
                // alert shows while the sheet stays open.
                if (name.Length == 0) {
                    HostSettingsController.Alert(this.Window, "Tag Name must not be empty.");
                    return;
                }
                this.Name = name;
                // The value is taken as typed and not trimmed, so added spaces around it count as
                // a change.
                this.Value = this.txtValue.StringValue;
            }

            // For an existing tag "a" with value "1", typing "2" gives true, while typing "1"
            // again gives false.
            this.IsChanged = this.OriginalName != this.Name || this.OriginalValue != this.Value;
            this.IsCanceled = false;
            this.Window.SheetParent.EndSheet(this.Window);
        }

        public bool ReadOnly { get; private set; }
        public bool IsNew { get; private set; }
        public string OriginalName { get; private set; }
        public string OriginalValue { get; private set; }
        public string Name { get; private set; }
        public string Value { get; private set; }
        public bool IsChanged { get; private set; }
        public bool IsCanceled { get; private set; }

        #region Private Variables
        // strongly typed window accessor
        public new EditTag Window {
            get {
                return (EditTag)base.Window;
            }
        }
        #endregion
    }
}
