/*
 * Handles the user and sign-in settings commands of the JSON API in two steps. LoadUsers answers
 * read commands: it takes a form template from the embedded api resources, fills placeholders such
 * as "GROUPS" or "USERS" with JSON arrays built from Statics.Conf, and fills the rest through
 * PopulateResponse or Translate. SaveUsers takes the posted form as a JsonNode and copies it onto
 * the matching configuration object with PopulateObject, then calls Statics.SaveConfig. Stored
 * passwords go out to the form as the placeholder "NOTCHANGED", and on save that placeholder means
 * the stored encrypted value is kept. Both methods return CommandResult.Unhandled for any command
 * they do not know, so other handlers can be tried.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Each case sets response to a JSON string. The method returns CommandResult.Ok with that
        /// string unless the command is unknown.
        /// </summary>
        private static async Task<CommandResult> LoadUsers(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io)
        {
            string response = "";
            bool saveObjects = false;
            bool updateOnline = false;

            switch (command)
            {
                case "edituser":
                    // The ident "new" means a blank form for a new user. Any other value must
                    // match an existing user, because First throws InvalidOperationException when
                    // nothing matches.
                    var g = new { ident = Statics.GetVar(fullcmd, "ident") };
                    bool isLdapUser = false;
                    bool isOauthUser = false;
                    ConfigurationData.configurationUser selectedUser = null;
                    if (g.ident != "new")
                    {
                        selectedUser = Statics.Conf.Users.First(p => p.ident == g.ident);
                        isLdapUser = selectedUser.isLDAP;
                        isOauthUser = selectedUser.isOAUTH;
                    }
                    else
                    {
                        // The user limit applies only to new users. With MaxUsers at 5 and five
                        // users already stored, a sixth "new" request gets the LicenseRequired
                        // error and no form.
                        if (Statics.Conf.Users.Count >= Statics.MaxUsers)
                        {
                            response = $$"""
                        {"error":{{JsonSerializer.Serialize(LocRm.GetString("LicenseRequired", lc))}}}
                        """;
                            // limit
                            break;
                        }
                    }
                    // Picks the form resource: api/edituser.json for local users,
                    // edituserldap.json for LDAP users and edituseroauth.json for OAuth users. A
                    // user with both flags set gets the LDAP form.
                    var f1 = "edituser";
                    if (isLdapUser)
                        f1 += "ldap";
                    else if (isOauthUser)
                        f1 += "oauth";
                    response = Helper.GetResourceText($"api/{f1}.json");
                    // Builds a comma-joined list of serialized group entries and then trims the
                    // trailing comma. Two groups "a" and "b" give "a","b" and then ["a","b"]; no
                    // groups give []. The quoted "GROUPS" placeholder in the template is replaced
                    // by this array.
                    var ldapgroups = Statics.Groups.Aggregate("", (current, enc) => current + JsonSerializer.Serialize(enc) + ",");
                    response = response.Replace(@"""GROUPS""", $"[{ldapgroups.Trim(',')}]");
                    if (selectedUser is not null)
                    {
                        // The real password is swapped for the "NOTCHANGED" placeholder only while
                        // the form is filled, so the stored value never reaches the response.
                        // SaveUsers treats that same placeholder as "keep the old password".
                        var pwd = selectedUser.password;
                        selectedUser.password = "NOTCHANGED";
                        var n = PopulateResponse(response, selectedUser, lc);
                        // The ident is written into the filled form so that the later save can
                        // find the same user again.
                        n.AsObject()["ident"] = JsonValue.Create(selectedUser.ident);
                        response = JsonSerializer.Serialize(n);
                        selectedUser.password = pwd; // just in case
                    }
                    else
                    {
                        // A new user has no object to fill from, so the template is only
                        // translated.
                        response = Translate(response, lc);
                    }
                    break;

                case "deleteface":
                    var ident = Statics.GetVar(fullcmd, "name");
                    // Deleting a face needs a Camera, because only the camera's FaceController
                    // provider is called. Any other io, or null, gets the cameranotavailable
                    // error.
                    if (io is Camera c)
                    {
                        var r = await c.FaceController.FaceProvider.DeleteFace(ident, CancellationToken.None).ConfigureAwait(false);
                        // The provider reports success with the exact string "OK". Any other
                        // string is passed back to the client as the error text.
                        if (r == "OK")
                        {
                            response = ok;
                            break;
                        }
                        response = FormatResponse(ResponseErrorTemplate, r);
                        break;
                    }
                    response = FormatResponse(ResponseErrorTemplate, LocRm.GetString("cameranotavailable", lc));
                    break;

                case "deleteinvestigation":
                    // The "ind" value must parse as an integer, otherwise Convert.ToInt32 throws
                    // before any delete happens.
                    var id = Convert.ToInt32(Statics.GetVar(fullcmd, "ind"));
                    await SQL.AgentDatabase.Database.DeleteInvestigation(id);
                    response = ok;
                    break;

                case "deleteldapgroup":
                    var g2 = new { ident = Statics.GetVar(fullcmd, "ident") };
                    // RemoveAll removes every group with this ident and does nothing if none
                    // matches. The config is saved either way.
                    Statics.Conf.LDAP.Group.RemoveAll(p => p.ident == g2.ident);
                    Statics.SaveConfig(true);
                    response = ok;
                    break;

                case "editldapgroup":
                    var g3 = new { ident = Statics.GetVar(fullcmd, "ident") };
                    response = Helper.GetResourceText($"api/editldapgroup.json");
                    if (g3.ident != "new")
                    {
                        // An existing ident must be present, or First throws. "new" fills the form
                        // from a default LDAP group object and keeps "new" as the ident, so the
                        // save side knows to create one.
                        var group = Statics.Conf.LDAP.Group.First(p => p.ident == g3.ident);
                        var n = PopulateResponse(response, group, lc);
                        n.AsObject()["ident"] = JsonValue.Create(g3.ident);
                        response = JsonSerializer.Serialize(n);
                    }
                    else
                    {
                        var n = PopulateResponse(response, new ConfigurationData.configurationLDAPGroup(), lc);
                        n.AsObject()["ident"] = JsonValue.Create("new");
                        response = JsonSerializer.Serialize(n);
                    }
                    // This replacement runs after the JSON has been serialized again, so it works
                    // on the final text rather than on the template.
                    var ldapgroups2 = Statics.Groups.Aggregate("", (current, enc) => current + JsonSerializer.Serialize(enc) + ",");
                    response = response.Replace(@"""GROUPS""", $"[{ldapgroups2.Trim(',')}]");
                    break;

                case "deleteoauth2group":
                    var g4 = new { ident = Statics.GetVar(fullcmd, "ident") };
                    Statics.Conf.OAUTH2.Group.RemoveAll(p => p.ident == g4.ident);
                    Statics.SaveConfig(true);
                    response = ok;
                    break;

                case "editoauth2group":
                    var g5 = new { ident = Statics.GetVar(fullcmd, "ident") };
                    response = Helper.GetResourceText($"api/editoauth2group.json");
                    if (g5.ident != "new")
                    {
                        // This follows the LDAP group form above, but reads from the OAUTH2 group
                        // list and fills from configurationOAuth2Group.
                        var group = Statics.Conf.OAUTH2.Group.First(p => p.ident == g5.ident);
                        var n = PopulateResponse(response, group, lc);
                        n.AsObject()["ident"] = JsonValue.Create(g5.ident);
                        response = JsonSerializer.Serialize(n);
                    }
                    else
                    {
                        var n = PopulateResponse(response, new ConfigurationData.configurationOAuth2Group(), lc);
                        n.AsObject()["ident"] = JsonValue.Create("new");
                        response = JsonSerializer.Serialize(n);
                    }
                    var oauthgroups2 = Statics.Groups.Aggregate("", (current, enc) => current + JsonSerializer.Serialize(enc) + ",");
                    response = response.Replace(@"""GROUPS""", $"[{oauthgroups2.Trim(',')}]");
                    break;

                case "editldapgroups":
                    response = Helper.GetResourceText($"api/editldapgroups.json");
                    // The doubled braces escape literal braces for string.Format. Each option ends
                    // with a comma that is trimmed off later. A group with CNGroup "Admins" and
                    // ident "x1" gives {"text":"Admins","value":"x1","noTranslate":true}.
                    var optionForLDAPTemplate = """{{"text":{0},"value":{1},"noTranslate":true}},""";
                    var currentLdapGroupTexts = "[";
                    foreach (var group in Statics.Conf.LDAP.Group)
                    {
                        currentLdapGroupTexts += string.Format(optionForLDAPTemplate, JsonSerializer.Serialize(group.CNGroup), JsonSerializer.Serialize(group.ident));
                    }
                    // Trim(',') removes only the last comma, because the string starts with "[".
                    // An empty group list ends up as "[]".
                    currentLdapGroupTexts = currentLdapGroupTexts.Trim(',') + "]";
                    response = response.Replace(@"""LDAPGROUPS""", currentLdapGroupTexts);
                    response = Translate(response, lc);
                    break;
                
                case "editoauth2groups":
                    response = Helper.GetResourceText($"api/editoauth2groups.json");
                    var optionForOAUTHTemplate = """{{"text":{0},"value":{1},"noTranslate":true}},""";
                    var currentOauthGroupTexts = "[";
                    foreach (var group in Statics.Conf.OAUTH2.Group)
                    {
                        // For OAuth groups the option text is IdPGroup instead of CNGroup.
                        // Otherwise this matches the LDAP list above.
                        currentOauthGroupTexts += string.Format(optionForOAUTHTemplate, JsonSerializer.Serialize(group.IdPGroup), JsonSerializer.Serialize(group.ident));
                    }
                    currentOauthGroupTexts = currentOauthGroupTexts.Trim(',') + "]";
                    response = response.Replace(@"""OAUTH2GROUPS""", currentOauthGroupTexts);
                    response = Translate(response, lc);
                    break;

                case "deleteuser":
                    // GetVar is called again for every user RemoveAll checks. All users with a
                    // matching ident are removed, and the client is told to reload its user list.
                    Statics.Conf.Users.RemoveAll(p => p.ident == Statics.GetVar(fullcmd, "ident"));
                    Statics.SaveConfig(true);
                    response = """{"actionResult":"reloadUsers"}""";
                    break;

                case "getloginhistory":
                    response = ConnectedUser.Describe(lc, session.SessionID);
                    break;

                case "bootsession":
                    // An id that does not parse as a Guid is ignored, and the client still gets
                    // ok.
                    if (Guid.TryParse(Statics.GetVar(fullcmd, "id"), out Guid sessionId))
                    {
                        RTCServer.BootSession(sessionId);
                    }
                    response = ok;
                    break;

                case "getusers":
                    response = Helper.GetResourceText($"api/users.json");
                    // Only the first MaxUsers users are listed. Each entry shows the username,
                    // with the groups in brackets when there are any, for example "alice
                    // (admins)". The ident is used as the option value.
                    var signonusers = Statics.Conf.Users.Take(Statics.MaxUsers).Aggregate("", (current, usr) => current + string.Format(optionTemplate,
                        JsonSerializer.Serialize(usr.username + (string.IsNullOrEmpty(usr.groups) ? "" : $" ({usr.groups})")),
                        JsonSerializer.Serialize(usr.ident)));
                    response = response.Replace(@"""USERS""", $"[{signonusers.Trim(',')}]");

                    var isValidLicense = (Statics.Users);
                    // Both the LDAP and the OAuth2 warning banners are merged with the same flag
                    // and the same featureblocked2 message.
                    response = Statics.MergeBanner(response, "LDAPWARNING", WarningBanner, isValidLicense, LocRm.GetString("featureblocked2", lc));
                    response = Statics.MergeBanner(response, "OAUTH2WARNING", WarningBanner, isValidLicense, LocRm.GetString("featureblocked2", lc));

                    // A stored LDAP service password is masked as "NOTCHANGED" while Statics.Conf
                    // is written into the form, and then restored. An empty password stays empty,
                    // so the form can tell that none is set.
                    var pwd1 = Statics.Conf.LDAP.ServicePassword;
                    if (!String.IsNullOrEmpty(pwd1))
                    {
                        Statics.Conf.LDAP.ServicePassword = "NOTCHANGED";
                    }
                    response = JsonSerializer.Serialize(PopulateResponse(response, Statics.Conf, lc));
                    Statics.Conf.LDAP.ServicePassword = pwd1;
                    break;

                default:
                    return CommandResult.Unhandled;
            }
            return CommandResult.Ok(response, saveObjects, updateOnline);
        }

        // oid not required here
#pragma warning disable IDE0060 // Remove unused parameter
        private static CommandResult SaveUsers(string command, JsonNode d, int oid, int ot, string lc, RTCSession session, IAgentControl io)
        {
            string response = "";
            bool saveObjects = false;
            bool applyNow = false;
            bool updateOnline = false;

            response = ok;
            switch (command)
            {
                case "users":
                    // The current encrypted password is kept because PopulateObject overwrites it
                    // with whatever the form sent back.
                    var pwd1 = Statics.Conf.LDAP.ServicePassword;
                    PopulateObject(d, Statics.Conf);
                    // encrypt new/updated passwords
                    if (Statics.Conf.LDAP.ServicePassword != "NOTCHANGED")
                    {
                        Statics.Conf.LDAP.ServicePassword = EncDec.EncryptData(Statics.Conf.LDAP.ServicePassword, Statics.Conf.UniqueID);
                    }
                    else
                    {
                        Statics.Conf.LDAP.ServicePassword = pwd1;
                    }
                    // Turning on LDAP or OAuth2 needs at least one user and at least one group.
                    // Each missing item returns its own error. This branch itself calls no
                    // SaveConfig.
                    if (Statics.Conf.LDAP.Enable)
                    {
                        if (Statics.Conf.Users.Count == 0)
                        {
                            response = FormatResponse(ResponseErrorTemplate, "adduserforldap", lc);
                            break;
                        }
                        if (Statics.Conf.LDAP.Group.Count == 0)
                        {
                            response = FormatResponse(ResponseErrorTemplate, "addgroupstoldap", lc);
                            break;
                        }
                    }
                    if (Statics.Conf.OAUTH2.Enable)
                    {
                        if (Statics.Conf.Users.Count == 0)
                        {
                            response = FormatResponse(ResponseErrorTemplate, "adduserforoauth", lc);
                            break;
                        }
                        if (Statics.Conf.OAUTH2.Group.Count == 0)
                        {
                            response = FormatResponse(ResponseErrorTemplate, "addgroupstooauth", lc);
                            break;
                        }
                    }
                    break;
                case "editftpserver":
                    response = """{"actionResult":"reloadFTPServers"}""";
                    // For "new", a fresh GUID is written into d and onto a new server entry. That
                    // way the First lookup below, which matches on d's ident, finds the entry just
                    // added.
                    if (d["ident"]?.ToString() == "new")
                    {
                        d.AsObject()["ident"] = JsonValue.Create(Guid.NewGuid().ToString());
                        var server = new ConfigurationData.configurationServer()
                        {
                            ident = d["ident"].ToString()
                        };
                        Statics.Conf.FTPServers.Add(server);
                    }
                    // Any other ident must match an existing FTP server, or First throws.
                    ConfigurationData.configurationServer cam = Statics.Conf.FTPServers.First(p => p.ident == d["ident"]?.ToString());
                    PopulateObject(d, cam);
                    Statics.SaveConfig(true);
                    break;

                case "editldapgroup":
                    response = """{"actionResult":"reloadLDAPGroups"}""";
                    // This uses the same create-then-look-up pattern as the FTP server case, here
                    // for LDAP groups.
                    if (d["ident"]?.ToString() == "new")
                    {
                        d.AsObject()["ident"] = JsonValue.Create(Guid.NewGuid().ToString());
                        var group = new ConfigurationData.configurationLDAPGroup()
                        {
                            ident = d["ident"].ToString()
                        };
                        Statics.Conf.LDAP.Group.Add(group);
                    }
                    ConfigurationData.configurationLDAPGroup cam2 = Statics.Conf.LDAP.Group.First(p => p.ident == d["ident"]?.ToString());
                    PopulateObject(d, cam2);
                    Statics.SaveConfig(true);
                    break;

                case "editoauth2group":
                    response = """{"actionResult":"reloadOAUTH2Groups"}""";
                    // This uses the same create-then-look-up pattern again, for OAuth2 groups.
                    if (d["ident"]?.ToString() == "new")
                    {
                        d.AsObject()["ident"] = JsonValue.Create(Guid.NewGuid().ToString());
                        var group = new ConfigurationData.configurationOAuth2Group()
                        {
                            ident = d["ident"].ToString()
                        };
                        Statics.Conf.OAUTH2.Group.Add(group);
                    }
                    ConfigurationData.configurationOAuth2Group cam3 = Statics.Conf.OAUTH2.Group.First(p => p.ident == d["ident"]?.ToString());
                    PopulateObject(d, cam3);
                    Statics.SaveConfig(true);
                    break;

                case "editlocaluser":
                    response = close;
                    // The rules run in this order: the two entries must match, "NOTCHANGED" saves
                    // nothing, and a new password needs at least 5 characters. The placeholder is
                    // checked before the length, so it ends the case with the close response.
                    var pwd = d["pwd"].ToString();
                    var confirm = d["pwdconfirm"].ToString();
                    var g2 = new { ident = d["ident"].ToString() };
                    if (pwd != confirm)
                    {
                        response = FormatResponse(ResponseErrorTemplate, "json.passwordmatch", lc);
                        break;
                    }
                    if (pwd == "NOTCHANGED")
                        break;
                    if (pwd.Length < 5)
                    {
                        response = FormatResponse(ResponseErrorTemplate, "json.passwordlength", lc);
                        break;
                    }
                    // Only users within the first MaxUsers can be found here. An unknown ident, or
                    // one past the limit, ends the case quietly with the close response.
                    var user = Statics.Conf.Users.Take(Statics.MaxUsers).FirstOrDefault(p => p.ident == g2.ident);
                    if (user is null)
                        break;
                    user.password = EncDec.EncryptData(pwd, user.uniqueID);
                    Statics.SaveConfig(true);
                    response = """{"actionResult":"reload"}""";
                    break;

                case "edituser":
                    response = """{"actionResult":"reloadUsers"}""";
                    // The password, the confirmation and a boolean are read by position: items 1,
                    // 2 and 4 of the first section. This depends on the layout of the form
                    // template, and missing entries make the indexers throw.
                    string pwd1z = d["sections"][0]["items"][1]["value"]?.ToString();
                    var pwd2z = d["sections"][0]["items"][2]["value"]?.ToString();
                    var box = Convert.ToBoolean(d["sections"][0]["items"][4]["value"]?.ToString());
                    if (pwd1z != pwd2z)
                    {
                        response = FormatResponse(ResponseErrorTemplate, "json.passwordmatch", lc);
                        break;
                    }
                    // The length check also applies to the "NOTCHANGED" placeholder. It has 10
                    // characters, so an unchanged password always passes.
                    if (pwd1z.Length < 5)
                    {
                        response = FormatResponse(ResponseErrorTemplate, "json.passwordlength", lc);
                        break;
                    }
                    // This is decided before PopulateObject runs, because PopulateObject copies
                    // the posted placeholder into u.password.
                    var hasPassword = pwd1z != "NOTCHANGED";
                    if (d["ident"]?.ToString() == "new")
                    {
                        // Validation comes before the Add, so a rejected first user leaves the
                        // list empty. The very first user can only be created with the item 4 box
                        // set.
                        if (Statics.Conf.Users.Count == 0)
                        {
                            if (!box)
                            {
                                response = FormatResponse(ResponseErrorTemplate, "json.adminaccount", lc);
                                break;
                            }
                        }
                        // The new user gets a fresh GUID ident and the configuration's UniqueID,
                        // which is later used as the key for the password encryption.
                        d.AsObject()["ident"] = JsonValue.Create(Guid.NewGuid().ToString());
                        var user1 = new ConfigurationData.configurationUser()
                        {
                            ident = d["ident"].ToString(),
                            uniqueID = Statics.Conf.UniqueID
                        };
                        Statics.Conf.Users.Add(user1);
                    }
                    var u = Statics.Conf.Users.First(p => p.ident == d["ident"]?.ToString());
                    // Whoever is first in the list, whether new or existing, must keep the item 4
                    // box set. Otherwise the edit is rejected before any field is changed.
                    if (u == Statics.Conf.Users.First())
                    {
                        if (!box)
                        {
                            response = FormatResponse(ResponseErrorTemplate, "json.adminaccount", lc);
                            break;
                        }
                    }
                    // The previous encrypted password is kept so it can be put back when the form
                    // sent the placeholder.
                    var t1z = u.password;
                    PopulateObject(d, u);

                    // Admin and read-only cannot both be set. Read-only is cleared and the
                    // conflict is logged.
                    if (u.isAdmin && u.readOnly)
                    {
                        Logger.LogError("Account cannot be readonly and admin - resetting readonly");
                        u.readOnly = false;
                    }

                    if (hasPassword)
                    {
                        // By now u.password holds the plain text copied from the form. It is
                        // encrypted with the user's own uniqueID, which is the same key used by
                        // editlocaluser.
                        u.password = EncDec.EncryptData(u.password, u.uniqueID);
                    }
                    else
                    {
                        u.password = t1z;
                    }
                    Statics.SaveConfig(true);
                    break;

                case "edituserldap":
                    response = """{"actionResult":"reloadUsers"}""";
                    // LDAP user forms carry no password. The boolean read for the first-user check
                    // is item 3 of the first section, not item 4.
                    var ldap = Convert.ToBoolean(d["sections"][0]["items"][3]["value"]?.ToString());

                    if (d["ident"]?.ToString() == "new")
                    {
                        if (Statics.Conf.Users.Count == 0)
                        {
                            if (!ldap)
                            {
                                response = FormatResponse(ResponseErrorTemplate, "json.adminaccount", lc);
                                break;
                            }
                        }
                        d.AsObject()["ident"] = JsonValue.Create(Guid.NewGuid().ToString());
                        var user2 = new ConfigurationData.configurationUser()
                        {
                            ident = d["ident"].ToString(),
                            uniqueID = Statics.Conf.UniqueID
                        };
                        Statics.Conf.Users.Add(user2);
                    }
                    // The same rules as for local users apply: creation waits until the first-user
                    // check passes, and the first user in the list must keep the flag set.
                    var u2 = Statics.Conf.Users.First(p => p.ident == d["ident"]?.ToString());
                    if (u2 == Statics.Conf.Users.First())
                    {
                        if (!ldap)
                        {
                            response = FormatResponse(ResponseErrorTemplate, "json.adminaccount", lc);
                            break;
                        }
                    }
                    PopulateObject(d, u2);
                    if (u2.isAdmin && u2.readOnly)
                    {
                        Logger.LogError("Account cannot be readonly and admin - resetting readonly");
                        u2.readOnly = false;
                    }
                    Statics.SaveConfig(true);
                    break;

                default:
                    return CommandResult.Unhandled;
            }

            // io.Apply runs only when applyNow has been set and an agent control object was passed
            // in.
            if (applyNow && io is not null)
            {
                io.Apply();
            }
            return CommandResult.Ok(response, saveObjects, updateOnline);
        }
#pragma warning restore IDE0060 // Remove unused parameter
    }
}
