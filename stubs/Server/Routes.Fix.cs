// The software catalogue and updates the tray's "Fix a problem" windows ask for (WinAppCatalogForm,
// AppUpdatesForm in FixForms.cs). The data file's "software_catalog" and "software_updates" arrays
// are the answers; an install request is kept in State under "install:<id>" for the RMM side.
using System;
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        partial void RoutesFix()
        {
            Route("POST", "/oblenia/agent/software/catalog", r => !KeyOk(r) ? FixDenied() : Obj("ok", true, "apps", DArr("software_catalog")));
            Route("POST", "/oblenia/agent/software/updates", r => !KeyOk(r) ? FixDenied() : Obj("ok", true, "updates", DArr("software_updates")));
            Route("POST", "/oblenia/agent/software/install", r =>
            {
                if (!KeyOk(r)) return FixDenied();
                string id = r.Str("id");
                // Only what the catalogue or the updates list offers can be asked for.
                foreach (string list in new[] { "software_catalog", "software_updates" })
                    foreach (object o in DArr(list))
                    {
                        Dictionary<string, object> app = o as Dictionary<string, object>;
                        if (app == null || Convert.ToString(app.ContainsKey("id") ? app["id"] : null) != id || id == "") continue;
                        lock (Sync) State["install:" + id] = DateTime.UtcNow.ToString("o");
                        return Obj("ok", true, "id", id);
                    }
                return Obj("ok", false, "error", "That app isn't offered here.");
            });
        }

        static Reply FixDenied() { return new Reply(401, Obj("ok", false, "error", "Not signed in.")); }
    }
}
