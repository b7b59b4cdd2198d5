// Stand-in for the assistant the tray's AssistantForm asks (001 AssistantForm.cs). Data file key read here:
//   "assistant": {"answer": "text"}   the answer to every question; without one the assistant is not set up
//   (the tray turns the assistant on from the status poll's "status" object: assistant{enabled,name})
// State: "assistant:questions" = the bodies asked (question, pc, history).
using System.Collections.Generic;

namespace Stubs
{
    public sealed partial class StubServer
    {
        partial void RoutesAssistant()
        {
            Route("POST", "/hgpsa/tray/assistant", r =>
            {
                if (!KeyOk(r)) return SignedOutReply();
                if (r.Str("question").Trim() == "") return new Reply(400, Obj("ok", false, "error", "No question."));
                lock (Sync)
                {
                    if (!State.ContainsKey("assistant:questions")) State["assistant:questions"] = new List<object>();
                    ((List<object>)State["assistant:questions"]).Add(r.Body);
                }
                Dictionary<string, object> a = DObj("assistant");
                string answer = a.ContainsKey("answer") ? System.Convert.ToString(a["answer"]) : "";
                return answer == "" ? new Reply(503, Obj("ok", false, "error", "The assistant is not set up.")) : (object)Obj("ok", true, "answer", answer);
            });
        }
    }
}
