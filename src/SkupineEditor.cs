/*
 * Builds a tool pane form for a SkupineWP web part and copies its nine settings between that form
 * and the part: SyncChanges fills the controls from the part's properties, and ApplyChanges writes
 * the controls back. In the example host, DefaultPage calls SyncChanges when Edit is pressed and
 * ApplyChanges when OK is pressed. It then stores the part's personalizable properties in
 * application state. Both methods call EnsureChildControls first, because the host may call them
 * before the control lifecycle has created the fields. Each control's ID equals the property it
 * edits, and that ID is the field name the tests post.
 */
namespace Skupine_Web_Part.SkupineWP
{
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;

    /// <summary>
    /// Tool pane part that edits the settings of a SkupineWP web part.
    /// </summary>
    public class SkupineEditor : EditorPart
    {
        private DropDownList _opcije;
        private TextBox _ldapQuery;
        private TextBox _ou;
        private CheckBox _showErrors;
        private CheckBox _useCustomCssFile;
        private TextBox _customCssFileUrl;
        private CheckBox _displayUserDetails;
        private CheckBox _displayLyncStatus;
        private DropDownList _displayLyncStatusAttribute;

        protected override void CreateChildControls()
        {
            // Clearing first means a second CreateChildControls rebuilds the form rather than
            // appending a second copy of every field.
            Controls.Clear();
            // An item added from a single string gets that string as both text and value, so
            // Opcije stores the whole sentence.
            _opcije = Add("Opcije", "Display", new DropDownList());
            _opcije.Items.Add("Display site users");
            _opcije.Items.Add("Display users and groups from specific OU");
            _ldapQuery = Add("LdapQuery", "LDAP query (domain)", new TextBox());
            _ou = Add("Ou", "OU", new TextBox());
            _showErrors = Add("ShowErrors", "Show errors", new CheckBox());
            _useCustomCssFile = Add("UseCustomCssFile", "Use custom CSS file", new CheckBox());
            _customCssFileUrl = Add("CustomCssFileUrl", "Custom CSS file URL", new TextBox());
            _displayUserDetails = Add("DisplayUserDetails", "Display user details", new CheckBox());
            _displayLyncStatus = Add("DisplayLyncStatus", "Display Lync status", new CheckBox());
            _displayLyncStatusAttribute = Add("DisplayLyncStatusAttribute", "Lync status attribute", new DropDownList());
            _displayLyncStatusAttribute.Items.Add("UPN");
            _displayLyncStatusAttribute.Items.Add("mail");
            _displayLyncStatusAttribute.Items.Add("proxyAddress");
        }

        private T Add<T>(string id, string label, T control) where T : WebControl
        {
            control.ID = id;
            // AssociatedControlID makes the Label render as an HTML label tied to the control,
            // which is why control.ID is set before this line.
            Controls.Add(new Label { Text = label, AssociatedControlID = id });
            Controls.Add(control);
            Controls.Add(new LiteralControl("<br />"));
            return control;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            // The cast throws InvalidCastException if the part being edited is not a SkupineWP.
            var webPart = (SkupineWP)WebPartToEdit;
            // A non-null value that is not one of the item strings makes this setter throw
            // ArgumentOutOfRangeException, so Opcije and DisplayLyncStatusAttribute must hold one
            // of the listed strings.
            _opcije.SelectedValue = webPart.Opcije;
            _ldapQuery.Text = webPart.LdapQuery;
            _ou.Text = webPart.Ou;
            _showErrors.Checked = webPart.ShowErrors;
            _useCustomCssFile.Checked = webPart.UseCustomCssFile;
            _customCssFileUrl.Text = webPart.CustomCssFileUrl;
            _displayUserDetails.Checked = webPart.DisplayUserDetails;
            _displayLyncStatus.Checked = webPart.DisplayLyncStatus;
            _displayLyncStatusAttribute.SelectedValue = webPart.DisplayLyncStatusAttribute;
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            var webPart = (SkupineWP)WebPartToEdit;
            webPart.Opcije = _opcije.SelectedValue;
            webPart.LdapQuery = _ldapQuery.Text;
            webPart.Ou = _ou.Text;
            webPart.ShowErrors = _showErrors.Checked;
            webPart.UseCustomCssFile = _useCustomCssFile.Checked;
            webPart.CustomCssFileUrl = _customCssFileUrl.Text;
            webPart.DisplayUserDetails = _displayUserDetails.Checked;
            webPart.DisplayLyncStatus = _displayLyncStatus.Checked;
            webPart.DisplayLyncStatusAttribute = _displayLyncStatusAttribute.SelectedValue;
            // Success is reported without checking any value, and DefaultPage ignores the result
            // and stores the settings anyway.
            return true;
        }
    }
}
