// Example host: does SharePoint's part for the web part on Mono's ASP.NET (see README and HOST-NOTES).
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Web;
    using System.Web.Hosting;
    using System.Web.UI;
    using System.Web.UI.WebControls.WebParts;
    using HarmonyLib;
    using Skupine_Web_Part.SkupineWP;

    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // HostingEnvironment.Impersonate() throws on Mono. On IIS it switches to the application
            // pool identity, which the process already is here, so it becomes a no-op.
            new Harmony("Example.Host").Patch(AccessTools.Method(typeof(HostingEnvironment), "Impersonate", Type.EmptyTypes),
                new HarmonyMethod(typeof(Global), "Impersonate"));
        }

        private static bool Impersonate(ref IDisposable __result)
        {
            __result = new NoImpersonation();
            return false;
        }

        private class NoImpersonation : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// A web part zone: renders the child controls of the parts it holds, which Mono can't render
    /// as panels, and its other controls as they are.
    /// </summary>
    public class HostZone : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control control in Controls)
            {
                foreach (Control child in control is Part ? control.Controls.Cast<Control>() : new[] { control })
                {
                    child.RenderControl(writer);
                }
            }
        }
    }

    public class DefaultPage : Page
    {
        protected SkupineWP SkupineWP1;
        protected HostZone ToolPane;

        private bool Editing
        {
            get { return ViewState["Editing"] != null; }
            set { ViewState["Editing"] = value ? (object)true : null; }
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // The kept settings go back on the web part before its Init, as SharePoint's
            // personalization does.
            var settings = (Dictionary<PropertyInfo, object>)Application[SkupineWP1.ID];
            if (settings != null)
            {
                foreach (var setting in settings)
                {
                    setting.Key.SetValue(SkupineWP1, setting.Value);
                }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Editing)
            {
                OpenToolPane();
            }
        }

        protected void Edit_Click(object sender, EventArgs e)
        {
            Editing = true;
            foreach (var editor in OpenToolPane())
            {
                editor.SyncChanges();
            }
        }

        protected void Ok_Click(object sender, EventArgs e)
        {
            foreach (var editor in ToolPane.Controls.OfType<EditorPart>())
            {
                editor.ApplyChanges();
            }
            Application[SkupineWP1.ID] = SkupineWP1.GetType().GetProperties()
                .Where(p => p.IsDefined(typeof(PersonalizableAttribute), true))
                .ToDictionary(p => p, p => p.GetValue(SkupineWP1));
            Response.Redirect(Request.RawUrl);
        }

        private List<EditorPart> OpenToolPane()
        {
            ToolPane.Visible = true;
            var editors = ((IWebEditable)SkupineWP1).CreateEditorParts().Cast<EditorPart>().ToList();
            foreach (var editor in editors)
            {
                // An EditorZone sets the part's zone and WebPartToEdit; Mono's EditorPart has no
                // setters for them.
                typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, SkupineWP1);
                typeof(EditorPart).GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, ToolPane);
                ToolPane.Controls.AddAt(0, editor);
            }
            return editors;
        }
    }
}
