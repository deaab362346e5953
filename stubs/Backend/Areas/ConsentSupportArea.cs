using System.Text.Json.Nodes;

namespace ZalvoVo.Backend.Areas;

/// <summary>
/// Consent forms and support on <c>hub-manage</c>: <c>consent.list/detail/close/create</c> for the
/// console, <c>consent.mine/sign/decline</c> for the people asked; <c>support.list/thread/reply/close</c>
/// for staff, <c>support.mine/send</c> for a person's own conversation (data-rights requests travel
/// as its messages).
/// Tables: consent_forms, consent_form_recipients, support_conversations, support_messages.
/// Texts and pushes go to the outbox.
/// </summary>
public sealed class ConsentSupportArea : IArea
{
    private static readonly string[] Staff = ["admin", "support", "hr", "staff"];

    public void Map(Registry r)
    {
        // A parent or external sees only their own answers and their own conversation.
        r.Scope("consent_form_recipients", (caller, row) => !CoreArea.IsFamily(caller) || Store.Text(row["user_id"]) == caller.UserId);
        r.Scope("support_messages", (caller, row) => !CoreArea.IsFamily(caller)
            || r.Store.Find("support_conversations", "id", Store.Text(row["conversation_id"])) is { } conv
               && Store.Text(conv["user_id"]) == caller.UserId);
        r.Scope("support_conversations", (caller, row) => !CoreArea.IsFamily(caller) || Store.Text(row["user_id"]) == caller.UserId);

        r.Action("hub-manage", "consent.list", c => StaffOnly(c, "admin", "support", "hr") ?? ConsentList(c));
        r.Action("hub-manage", "consent.detail", c => StaffOnly(c, "admin", "support", "hr") ?? ConsentDetail(c));
        r.Action("hub-manage", "consent.close", c => StaffOnly(c, "admin") ?? ConsentClose(c));
        r.Action("hub-manage", "consent.create", c => StaffOnly(c, "admin") ?? ConsentCreate(c));
        r.Action("hub-manage", "consent.mine", ConsentMine);
        r.Action("hub-manage", "consent.sign", c => Answer(c, sign: true));
        r.Action("hub-manage", "consent.decline", c => Answer(c, sign: false));

        r.Action("hub-manage", "support.list", c => StaffOnly(c, Staff) ?? SupportList(c));
        r.Action("hub-manage", "support.thread", c => StaffOnly(c, Staff) ?? SupportThread(c));
        r.Action("hub-manage", "support.reply", c => StaffOnly(c, Staff) ?? SupportReply(c));
        r.Action("hub-manage", "support.close", c => StaffOnly(c, Staff) ?? SupportClose(c));
        r.Action("hub-manage", "support.mine", SupportMine);
        r.Action("hub-manage", "support.send", SupportSend);

    }

    private static object? StaffOnly(Ctx c, params string[] roles) => c.Has(roles) ? null : c.Error(403, "Not allowed for your role.");

    private static string? Name(Store store, string? userId) => store.Find("profiles", "user_id", userId) is { } p
        ? Store.Text(p["full_name"]) ?? Store.Text(p["display_name"]) ?? Store.Text(p["email"]) : null;

    private static bool Answered(JsonObject rec) => Store.Text(rec["signed_at"]) is not null || Store.Text(rec["declined_at"]) is not null;

    // ----- consent: the console ---------------------------------------------------------------

    private static JsonObject FormJson(Store store, JsonObject form)
    {
        var recs = store.Where("consent_form_recipients", x => Store.Text(x["form_id"]) == Store.Text(form["id"]));
        var o = Store.Copy(form);
        o["counts"] = new JsonObject
        {
            ["total"] = recs.Count,
            ["signed"] = recs.Count(x => Store.Text(x["signed_at"]) is not null),
            ["declined"] = recs.Count(x => Store.Text(x["signed_at"]) is null && Store.Text(x["declined_at"]) is not null),
            ["waiting"] = recs.Count(x => !Answered(x)),
        };
        return o;
    }

    /// <summary><c>{forms:[{id,title,body,deadline,status,created_at,requires_signature,brand_id,counts}]}</c>, newest first.</summary>
    private static object ConsentList(Ctx c) => new JsonObject
    {
        ["forms"] = new JsonArray(c.Store.All("consent_forms")
            .OrderByDescending(f => Store.Text(f["created_at"]), StringComparer.Ordinal)
            .Select(f => (JsonNode)FormJson(c.Store, f)).ToArray()),
    };

    /// <summary><c>{formId}</c> → <c>{form, recipients:[{id,name,childId,signedAt,declinedAt,signatureName,declineReason}]}</c>.</summary>
    private static object ConsentDetail(Ctx c)
    {
        if (c.Store.Find("consent_forms", "id", c.Str("formId")) is not { } form) return c.Error(404, "That form no longer exists.");
        var recipients = c.Store.Where("consent_form_recipients", x => Store.Text(x["form_id"]) == Store.Text(form["id"]))
            .Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x["id"]?.DeepClone(),
                ["name"] = Name(c.Store, Store.Text(x["user_id"])),
                ["childId"] = x["child_id"]?.DeepClone(),
                ["signedAt"] = x["signed_at"]?.DeepClone(),
                ["declinedAt"] = x["declined_at"]?.DeepClone(),
                ["signatureName"] = x["signature_name"]?.DeepClone(),
                ["declineReason"] = x["decline_reason"]?.DeepClone(),
            }).ToArray();
        return new JsonObject { ["form"] = FormJson(c.Store, form), ["recipients"] = new JsonArray(recipients) };
    }

    private static object ConsentClose(Ctx c)
    {
        var id = c.Str("formId");
        var done = c.Store.Update("consent_forms", f => Store.Text(f["id"]) == id,
            new JsonObject { ["status"] = "closed", ["closed_at"] = Store.Now() });
        return done.Count == 0 ? c.Error(404, "That form no longer exists.") : (object)c.Ok();
    }

    /// <summary>
    /// <c>{title, body, recipients:[{userId, childId}], deadline, requiresSignature, notify, brandId}</c> →
    /// <c>{ok, form, recipientCount, smsCount, smsErrorLines}</c>. Each recipient is asked in the app;
    /// with <c>notify</c>, those with a mobile number are also texted.
    /// </summary>
    private static object ConsentCreate(Ctx c)
    {
        var title = (c.Str("title") ?? "").Trim();
        var body = (c.Str("body") ?? "").Trim();
        if (title.Length < 3 || body.Length < 5) return c.Error(400, "A form needs a title and some text.");
        var pairs = (c["recipients"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(x => (User: Store.Text(x["userId"]), Child: Store.Text(x["childId"])))
            .Where(x => x.User is not null && c.Store.Find("profiles", "user_id", x.User) is not null)
            .Distinct().ToList();
        if (pairs.Count == 0) return c.Error(400, "Choose at least one person to ask.");

        var form = c.Store.Insert("consent_forms", new JsonObject
        {
            ["title"] = title,
            ["body"] = body,
            ["deadline"] = c.Str("deadline"),
            ["status"] = "open",
            ["requires_signature"] = c.Bool("requiresSignature") ?? true,
            ["brand_id"] = c.Str("brandId"),
            ["created_by"] = c.UserId,
        });
        foreach (var (user, child) in pairs)
            c.Store.Insert("consent_form_recipients", new JsonObject
            {
                ["form_id"] = form["id"]?.DeepClone(),
                ["user_id"] = user,
                ["child_id"] = child,
            });

        var sms = 0;
        var errors = new JsonArray();
        foreach (var user in pairs.Select(p => p.User).Distinct())
        {
            var p = c.Store.Find("profiles", "user_id", user)!;
            c.Outbox.Send("push", Store.Text(p["email"]) ?? user!, $"New consent form: {title}");
            if (c.Bool("notify") != true) continue;
            if (Store.Text(p["phone_number"]) is { Length: > 0 } phone)
            {
                c.Outbox.Send("sms", phone, $"Please answer the consent form \"{title}\" in the app.");
                sms++;
            }
        }
        return c.Ok(new { form = FormJson(c.Store, form), recipientCount = pairs.Count, smsCount = sms, smsErrorLines = errors });
    }

    // ----- consent: the people asked ----------------------------------------------------------

    /// <summary>The caller's own recipient rows with their forms.</summary>
    private static object ConsentMine(Ctx c)
    {
        var forms = c.Store.Where("consent_form_recipients", x => Store.Text(x["user_id"]) == c.UserId)
            .Select(x => (Rec: x, Form: c.Store.Find("consent_forms", "id", Store.Text(x["form_id"]))))
            .Where(x => x.Form is not null)
            .Select(x => (JsonNode)new JsonObject
            {
                ["recipientId"] = x.Rec["id"]?.DeepClone(),
                ["formId"] = x.Form!["id"]?.DeepClone(),
                ["title"] = x.Form["title"]?.DeepClone(),
                ["body"] = x.Form["body"]?.DeepClone(),
                ["deadline"] = x.Form["deadline"]?.DeepClone(),
                ["status"] = x.Form["status"]?.DeepClone(),
                ["requires_signature"] = x.Form["requires_signature"]?.DeepClone(),
                ["created_at"] = x.Form["created_at"]?.DeepClone(),
                ["childName"] = c.Store.Find("children", "id", Store.Text(x.Rec["child_id"]))?["display_name"]?.DeepClone(),
                ["signedAt"] = x.Rec["signed_at"]?.DeepClone(),
                ["declinedAt"] = x.Rec["declined_at"]?.DeepClone(),
                ["signature_name"] = x.Rec["signature_name"]?.DeepClone(),
                ["decline_reason"] = x.Rec["decline_reason"]?.DeepClone(),
            }).ToArray();
        return new JsonObject { ["forms"] = new JsonArray(forms) };
    }

    /// <summary>
    /// <c>{recipientId, signatureName}</c> / <c>{recipientId, reason}</c> → <c>{ok}</c>; an answered
    /// form gives <c>{ok:false, alreadySigned:true}</c>.
    /// </summary>
    private static object Answer(Ctx c, bool sign)
    {
        var id = c.Str("recipientId");
        var rec = c.Store.Find("consent_form_recipients", "id", id);
        if (rec is null || Store.Text(rec["user_id"]) != c.UserId) return c.Error(404, "That form is not yours to answer.");
        var form = c.Store.Find("consent_forms", "id", Store.Text(rec["form_id"]));
        if (Answered(rec))
            return new JsonObject { ["ok"] = false, ["alreadySigned"] = true, ["error"] = "This form has already been answered." };
        if (Store.Text(form?["status"]) == "closed") return c.Fail("This form is closed.");
        var name = (c.Str("signatureName") ?? "").Trim();
        if (sign && form?["requires_signature"]?.GetValue<bool>() == true && name.Length < 3) return c.Fail("Type your full name to sign.");

        var patch = sign
            ? new JsonObject { ["signed_at"] = Store.Now(), ["signature_name"] = name.Length > 0 ? name : null }
            : new JsonObject { ["declined_at"] = Store.Now(), ["decline_reason"] = c.Str("reason") };
        // Checked again under the write, so two answers at once record only the first.
        var done = c.Store.Write(tx => tx.Update("consent_form_recipients", x => Store.Text(x["id"]) == id && !Answered(x), patch));
        return done.Count == 0
            ? new JsonObject { ["ok"] = false, ["alreadySigned"] = true, ["error"] = "This form has already been answered." }
            : c.Ok();
    }

    // ----- support: staff ---------------------------------------------------------------------

    private static List<JsonObject> MessagesOf(Store store, string? conversationId) =>
        store.Where("support_messages", m => Store.Text(m["conversation_id"]) == conversationId)
            .OrderBy(m => Store.Text(m["created_at"]), StringComparer.Ordinal).ToList();

    private static JsonObject MessageJson(JsonObject m) => new()
    {
        ["id"] = m["id"]?.DeepClone(),
        ["body"] = m["body"]?.DeepClone(),
        ["fromStaff"] = m["from_staff"]?.DeepClone() ?? false,
        ["createdAt"] = m["created_at"]?.DeepClone(),
        ["readAt"] = m["read_at"]?.DeepClone(),
    };

    /// <summary><c>{filter: open|closed|all}</c> → <c>{conversations:[{id,name,lastMessage,isGuest,status,unread,lastMessageAt}]}</c>.</summary>
    private static object SupportList(Ctx c)
    {
        var filter = c.Str("filter") ?? "open";
        var list = c.Store.All("support_conversations")
            .Where(v => filter == "all" || (filter == "closed") == (Store.Text(v["status"]) == "closed"))
            .Select(v =>
            {
                var msgs = MessagesOf(c.Store, Store.Text(v["id"]));
                var last = msgs.LastOrDefault();
                return new JsonObject
                {
                    ["id"] = v["id"]?.DeepClone(),
                    ["name"] = Name(c.Store, Store.Text(v["user_id"])) ?? Store.Text(v["guest_name"]) ?? Store.Text(v["guest_email"]),
                    ["lastMessage"] = last?["body"]?.DeepClone(),
                    ["isGuest"] = Store.Text(v["user_id"]) is null,
                    ["status"] = v["status"]?.DeepClone(),
                    ["unread"] = msgs.Count(m => Store.Text(m["from_staff"]) != "true" && Store.Text(m["read_at"]) is null),
                    ["lastMessageAt"] = last?["created_at"]?.DeepClone() ?? v["created_at"]?.DeepClone(),
                };
            })
            .OrderByDescending(o => Store.Text(o["lastMessageAt"]), StringComparer.Ordinal)
            .Select(o => (JsonNode)o).ToArray();
        return new JsonObject { ["conversations"] = new JsonArray(list) };
    }

    /// <summary><c>{conversationId}</c> → the conversation, its person and messages; the person's messages count as read.</summary>
    private static object SupportThread(Ctx c)
    {
        var id = c.Str("conversationId");
        if (c.Store.Find("support_conversations", "id", id) is not { } conv) return c.Error(404, "That conversation no longer exists.");
        c.Store.Update("support_messages", m => Store.Text(m["conversation_id"]) == id && Store.Text(m["from_staff"]) != "true"
            && Store.Text(m["read_at"]) is null, new JsonObject { ["read_at"] = Store.Now() });
        var userId = Store.Text(conv["user_id"]);
        var p = c.Store.Find("profiles", "user_id", userId);
        return new JsonObject
        {
            ["conversation"] = new JsonObject
            {
                ["isGuest"] = userId is null,
                ["userId"] = userId,
                ["status"] = conv["status"]?.DeepClone(),
                ["subject"] = conv["subject"]?.DeepClone(),
                ["guestEmail"] = conv["guest_email"]?.DeepClone(),
                ["email"] = p?["email"]?.DeepClone(),
            },
            ["person"] = p is null ? new JsonObject { ["fullName"] = conv["guest_name"]?.DeepClone(), ["email"] = conv["guest_email"]?.DeepClone() }
                : new JsonObject { ["fullName"] = p["full_name"]?.DeepClone(), ["email"] = p["email"]?.DeepClone(), ["phoneNumber"] = p["phone_number"]?.DeepClone() },
            ["messages"] = new JsonArray(MessagesOf(c.Store, id).Select(m => (JsonNode)MessageJson(m)).ToArray()),
        };
    }

    /// <summary><c>{conversationId, body, notify}</c> → <c>{message, smsWasSent}</c>. The person gets a push, and a text when asked.</summary>
    private static object SupportReply(Ctx c)
    {
        var id = c.Str("conversationId");
        var body = (c.Str("body") ?? "").Trim();
        if (c.Store.Find("support_conversations", "id", id) is not { } conv) return c.Error(404, "That conversation no longer exists.");
        if (body.Length == 0) return c.Error(400, "Write a reply first.");
        var msg = c.Store.Insert("support_messages", new JsonObject
        {
            ["conversation_id"] = id, ["body"] = body, ["from_staff"] = true, ["sender_id"] = c.UserId,
        });
        var sms = false;
        if (c.Store.Find("profiles", "user_id", Store.Text(conv["user_id"])) is { } p)
        {
            c.Outbox.Send("push", Store.Text(p["email"]) ?? "", "New reply from support: " + body);
            if (c.Bool("notify") == true && Store.Text(p["phone_number"]) is { Length: > 0 } phone)
            {
                c.Outbox.Send("sms", phone, "Support replied to your message. Open the app to read it.");
                sms = true;
            }
        }
        else if (Store.Text(conv["guest_email"]) is { } mail) c.Outbox.Send("email", mail, "Support replied: " + body);
        return new JsonObject { ["message"] = MessageJson(msg), ["smsWasSent"] = sms };
    }

    private static object SupportClose(Ctx c)
    {
        var id = c.Str("conversationId");
        var done = c.Store.Update("support_conversations", v => Store.Text(v["id"]) == id,
            new JsonObject { ["status"] = "closed", ["closed_at"] = Store.Now() });
        return done.Count == 0 ? c.Error(404, "That conversation no longer exists.") : (object)c.Ok();
    }

    // ----- support: the person's own conversation ---------------------------------------------

    /// <summary>The caller's conversation: <c>{conversation:{isClosed}, messages}</c>; staff replies count as read.</summary>
    private static object SupportMine(Ctx c)
    {
        var conv = c.Store.Where("support_conversations", v => Store.Text(v["user_id"]) == c.UserId)
            .OrderByDescending(v => Store.Text(v["created_at"]), StringComparer.Ordinal).FirstOrDefault();
        if (conv is null) return new JsonObject { ["conversation"] = null, ["messages"] = new JsonArray() };
        var id = Store.Text(conv["id"]);
        c.Store.Update("support_messages", m => Store.Text(m["conversation_id"]) == id && Store.Text(m["from_staff"]) == "true"
            && Store.Text(m["read_at"]) is null, new JsonObject { ["read_at"] = Store.Now() });
        return new JsonObject
        {
            ["conversation"] = new JsonObject { ["isClosed"] = Store.Text(conv["status"]) == "closed" },
            ["messages"] = new JsonArray(MessagesOf(c.Store, id).Select(m => (JsonNode)MessageJson(m)).ToArray()),
        };
    }

    /// <summary><c>{body}</c> → <c>{ok, message}</c>: into the caller's conversation (opened, or reopened); support staff get a push.</summary>
    private static object SupportSend(Ctx c)
    {
        var body = (c.Str("body") ?? "").Trim();
        if (body.Length == 0) return c.Fail("Write a message first.");
        var conv = c.Store.Where("support_conversations", v => Store.Text(v["user_id"]) == c.UserId)
            .OrderByDescending(v => Store.Text(v["created_at"]), StringComparer.Ordinal).FirstOrDefault();
        if (conv is null)
            conv = c.Store.Insert("support_conversations", new JsonObject { ["user_id"] = c.UserId, ["status"] = "open" });
        else if (Store.Text(conv["status"]) != "open")
            c.Store.Update("support_conversations", v => Store.Text(v["id"]) == Store.Text(conv["id"]), new JsonObject { ["status"] = "open" });
        var msg = c.Store.Insert("support_messages", new JsonObject
        {
            ["conversation_id"] = conv["id"]?.DeepClone(), ["body"] = body, ["from_staff"] = false, ["sender_id"] = c.UserId,
        });
        var who = Name(c.Store, c.UserId) ?? "someone";
        foreach (var p in c.Store.Where("profiles", p => CoreArea.RolesOf(p).Contains("support")))
            c.Outbox.Send("push", Store.Text(p["email"]) ?? "", $"New support message from {who}");
        return c.Ok(new { message = MessageJson(msg) });
    }
}
