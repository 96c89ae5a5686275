/*
 * Authenticates a user against LDAP, maps the user's LDAP group memberships onto the configured
 * permission sets, and keeps a matching LDAP user record in the shared configuration.
 * AuthenticateUser gets the bind result and group lists from LdapPortability. It matches each
 * configured group either by CN or by normalized distinguished name, and folds every match into
 * one permission set with CombineGroupPermissions. SetGroupPermissions then writes that set onto
 * an existing or newly created user while a static lock is held. The configuration is saved only
 * when a user was added or a permission changed.
 */
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.LDAP
{
    static class ConnectionManager
    {
        /// <summary>
        /// Guards the find-or-create and permission write on Statics.Conf.Users in
        /// AuthenticateUser, so two concurrent logins of one name see each other's inserted record
        /// instead of each adding one.
        /// </summary>
        private static readonly System.Threading.Lock _userMutationLock = new System.Threading.Lock();
        /// <summary>
        /// Message of the exception AuthenticateUser throws when Statics.Users is false, before any
        /// LDAP call is made.
        /// </summary>
        const string LicenseError = "LDAP requires a license";

        /// <summary>
        /// Copy the group's permissions onto the user. Returns true when any field differed.
        /// </summary>
        private static bool SetGroupPermissions(ConfigurationData.configurationUser usr, ConfigurationData.configurationLDAPGroup group)
        {
            // Compare the existing user record's permission fields against the
            // group's; if every field already matches, the caller can skip saving.
            bool changed =
                usr.isAdmin != group.Admin ||
                usr.readOnly != group.ReadOnly ||
                usr.groups != group.Groups ||
                usr.PTZ != group.PTZ ||
                usr.audio != group.Audio ||
                usr.ownViews != group.OwnViews ||
                usr.talk != group.Talk ||
                usr.downloads != group.Downloads ||
                usr.controls != group.Controls ||
                usr.content != group.Content;

            // The comparison above must run before these writes; once copied, every field equals
            // the group's and the result would always be false. Groups is a string, so != compares
            // its text.
            usr.isAdmin = group.Admin;
            usr.readOnly = group.ReadOnly;
            usr.groups = group.Groups;
            usr.PTZ = group.PTZ;
            usr.audio = group.Audio;
            usr.ownViews = group.OwnViews;
            usr.talk = group.Talk;
            usr.downloads = group.Downloads;
            usr.controls = group.Controls;
            usr.content = group.Content;

            return changed;
        }

        /// <summary>
        /// Merge permissions from g2 into g1 additively:
        /// - Admin, PTZ, Audio, OwnViews, Talk, Downloads, Controls, Content: TRUE if EITHER group has it
        /// - ReadOnly: stays TRUE only if BOTH groups are read-only
        /// - Groups: CSV consolidation of both groups
        /// </summary>
        private static void CombineGroupPermissions(ConfigurationData.configurationLDAPGroup g1, ConfigurationData.configurationLDAPGroup g2)
        {
            // Called once per matched group on an accumulator that starts all false with ReadOnly
            // true, so each flag ends true when any matched group grants it, and ReadOnly ends
            // true only when every matched group is read-only.
            g1.Admin = g1.Admin || g2.Admin;

            // ReadOnly: cleared as soon as one group is not read-only
            if (g1.ReadOnly && !g2.ReadOnly)
                g1.ReadOnly = false;

            // Concatenates both lists and drops empty or blank entries; duplicates are kept, so
            // "a, b" merged with "b" gives "a,b,b". A null list on either side contributes only an
            // empty entry, which is removed.
            g1.Groups = string.Join(",",(g1.Groups + "," + g2.Groups).Split(new char[] { ',' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            g1.PTZ = g1.PTZ || g2.PTZ;
            g1.Audio = g1.Audio || g2.Audio;
            g1.OwnViews = g1.OwnViews || g2.OwnViews;
            g1.Talk = g1.Talk || g2.Talk;
            g1.Downloads = g1.Downloads || g2.Downloads;
            g1.Controls = g1.Controls || g2.Controls;
            g1.Content = g1.Content || g2.Content;
        }

        /// <summary>
        /// Builds an LDAP-flagged user with a fresh GUID ident and an empty password, and appends
        /// it to Statics.Conf.Users without saving. AuthenticateUser calls it while holding
        /// _userMutationLock and saves afterwards.
        /// </summary>
        public static ConfigurationData.configurationUser createNewUser(string username)
        {
            var usr = new ConfigurationData.configurationUser
            {
                ident = Guid.NewGuid().ToString(),
                uniqueID = Statics.Conf.UniqueID,
                username = username,
                password = "",
                isLDAP = true,
                isOAUTH = false
            };
            Statics.Conf.Users.Add(usr);
            return usr;
        }

        /// <summary>
        /// Normalize a distinguished name for comparison: split on unescaped commas,
        /// trim each part, lowercase attribute names and unescape "\,".
        /// </summary>
        private static string NormalizeDnForCompare(string dn)
        {
            // Null, empty or whitespace input is returned as it is.
            if (string.IsNullOrWhiteSpace(dn))
                return dn;
            var parts = new System.Collections.Generic.List<string>();
            var current = new System.Text.StringBuilder();
            bool escaped = false;
            // A backslash is kept together with the character after it, so an escaped comma stays
            // inside its part. Example: "CN=Smith\, J ,OU=Staff" splits into "CN=Smith\, J " and
            // "OU=Staff".
            foreach (char c in dn)
            {
                if (escaped)
                {
                    current.Append(c);
                    escaped = false;
                }
                else if (c == '\\')
                {
                    current.Append(c);
                    escaped = true;
                }
                else if (c == ',')
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // Adds the text after the last comma; a trailing comma therefore yields an empty final
            // part, which stays in the joined result.
            parts.Add(current.ToString());
            for (int i = 0; i < parts.Count; i++)
            {
                parts[i] = parts[i].Trim();
                int eq = parts[i].IndexOf('=');
                // Only parts with a non-empty attribute name are rewritten; a part with no '=' or
                // starting with '=' is just trimmed. The example above becomes "cn=Smith,
                // J,ou=Staff". Values keep their case, but callers compare with OrdinalIgnoreCase.
                if (eq > 0)
                {
                    string key = parts[i].Substring(0, eq).Trim().ToLowerInvariant();
                    string val = parts[i].Substring(eq + 1).Trim();
                    val = val.Replace("\\,", ",");
                    parts[i] = key + "=" + val;
                }
            }
            return string.Join(",", parts);
        }

        public static async Task<ConfigurationData.configurationUser> AuthenticateUser(string username, string password)
        {
            // The name "dummy" returns null before the password, license and LDAP checks, so
            // callers must handle a null user.
            if (username == "dummy")
                return null;

            // Validation failures here and below throw ApplicationException; the catch at the end
            // rethrows those unchanged and wraps anything else.
            if (string.IsNullOrEmpty(password))
                throw new ApplicationException("Password is required.");

            if (!Statics.Users)
                throw new ApplicationException(LicenseError);

            var ldapcfg = Statics.Conf.LDAP;
            if (ldapcfg?.Group == null || ldapcfg.Group.Count == 0)
                throw new ApplicationException("Add at least one LDAP group");

            // Stored name: sjb strips any domain prefix or suffix, and ':' becomes '_', while the
            // LDAP call still gets the raw username. Example: "CORP\jdoe:x" becomes "jdoe_x".
            var username_ = sjb(username).Replace(":", "_");

            try
            {
                var result = await LdapPortability.AuthenticateAndGroupsAsync(ldapcfg, username, password).ConfigureAwait(false);
                var strGroups = result.GroupCns;
                var strGroupDN = result.GroupDns;

                bool authorized = false;
                // Accumulator for CombineGroupPermissions: flags start false and ReadOnly true,
                // the neutral values for the OR rule and for the all-read-only rule.
                ConfigurationData.configurationLDAPGroup LDAPGroup = new ConfigurationData.configurationLDAPGroup()
                {
                    Admin = false,
                    PTZ = false,
                    ReadOnly = true,
                    OwnViews = false,
                    Downloads = false,
                    Audio = false,
                    Talk = false,
                    Controls = false,
                    Content = false
                };

                // Every configured group is tested, not just the first hit, so a user in several
                // groups gets the union of their permissions. Groups with a blank CNGroup are
                // skipped.
                foreach (ConfigurationData.configurationLDAPGroup usr in ldapcfg.Group)
                {
                    if (!string.IsNullOrWhiteSpace(usr.CNGroup))
                    {
                        string key = usr.CNGroup.Trim();
                        bool matched;
                        // A key containing '=' is treated as a distinguished name and compared
                        // with the returned group DNs after normalizing both sides. Any other key
                        // is compared case-insensitively with the returned group CNs.
                        if (key.Contains('='))
                        {
                            string normKey = NormalizeDnForCompare(key);
                            matched = strGroupDN.Any(d => NormalizeDnForCompare(d).Equals(normKey, StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            matched = strGroups.Contains(key, StringComparer.OrdinalIgnoreCase);
                        }

                        if (matched)
                        {
                            authorized = true;
                            CombineGroupPermissions(LDAPGroup, usr);
                            Logger.LogDebug($"User matched configured group: '{key}' (from LDAP groups: {string.Join(", ", strGroups)})");
                        }
                    }
                }

                if (!authorized)
                {
                    // No groups at all and groups that match nothing are reported with different
                    // messages; in both cases no user record is created or changed.
                    if (strGroups.Count == 0 && strGroupDN.Count == 0)
                    {
                        Logger.LogWarning($"No groups found for user '{username_}' in LDAP. This could indicate missing service account permissions or user has no group memberships. User authenticated successfully but has no permissions.");
                        throw new ApplicationException("User authenticated successfully but no group memberships found. Contact administrator to configure group access.");
                    }
                    else
                    {
                        Logger.LogWarning($"User '{username_}' is member of LDAP groups: [{string.Join(", ", strGroups)}] but none match configured groups: [{string.Join(", ", ldapcfg.Group.Select(g => g.CNGroup))}]");
                        throw new ApplicationException("User is not a member of any configured LDAP groups.");
                    }
                }

                // Serialize the lookup + create + permission-write so concurrent logins
                // of the same user cannot insert duplicate rows.
                bool hasChanges;
                ConfigurationData.configurationUser user;
                using (_userMutationLock.EnterScope())
                {
                    // Only LDAP records count, matched case-insensitively on the stored name, so a
                    // local account with the same name is neither reused nor changed.
                    user = Statics.Conf.Users.FirstOrDefault(p => p.username.Equals(username_, StringComparison.OrdinalIgnoreCase) && p.isLDAP);
                    hasChanges = (user == null);
                    if (user == null)
                    {
                        user = createNewUser(username_);
                    }

                    // Runs for new users too, since createNewUser sets no permission fields;
                    // hasChanges already forces a save for them.
                    bool wasChanged = SetGroupPermissions(user, LDAPGroup);

                    if (hasChanges || wasChanged)
                    {
                        // Called inside the lock, so no other login's find-or-create can
                        // interleave with this save.
                        Statics.SaveConfig(true);
                    }
                }

                return user;
            }
            catch (ApplicationException)
            {
                // Passes the messages built above through as they are; the general handler below
                // would otherwise replace them with its generic text.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Unexpected error during LDAP authentication");
                throw new ApplicationException("Authentication failed due to unexpected error.");
            }
        }

        internal static string sjb(string u)
        {
            if (string.IsNullOrEmpty(u)) return "";
            int bs = u.IndexOf('\\');
            if (bs >= 0 && bs < u.Length - 1) u = u.Substring(bs + 1);
            int at = u.IndexOf('@');
            if (at > 0) u = u.Substring(0, at);
            return u;
        }
    }
}
