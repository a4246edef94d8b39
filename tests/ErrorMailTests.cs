/*
 * Tests error mail against the host's in-memory accounts and alerts. Each test puts accounts into
 * PrincipalCache.Accounts, calls ReportJob.SendError and reads the newest entry of
 * AdminLogic.SentAlerts. Both collections are static and shared by the tests, so the account ids
 * differ between tests and only the last alert is checked.
 */
using System;
using System.Linq;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Utilities;
using Xunit;

namespace SelraNia.Shared.JobScheduler.Tests
{
    /// <summary>
    /// Error mail goes through the host's alerts and accounts; only these tests use them.
    /// </summary>
    public class ErrorMailTests
    {
        /// <summary>
        /// SentAlerts only grows, so the alert the calling test has just sent is the last entry.
        /// </summary>
        static AlertDetails LastAlert()
        {
            return GlobalSettings.Logic.AdminLogic.SentAlerts.Last();
        }

        [Fact]
        public void SendErrorEmail_MailsUsersAndGroupMembersOnce()
        {
            var ann = new Principal { PrettyEmailAddress = "Ann <ann@example.org>" };
            PrincipalCache.Accounts[501] = ann;
            // Ann is both a user and a group member, and 599 is not an account, so the expected
            // list holds each address once, Ann then Bob, joined by commas without spaces.
            PrincipalCache.Accounts[502] = new Group { Members = { ann, new Principal { PrettyEmailAddress = "Bob <bob@example.org>" } } };

            string body = ReportJob.ErrorBody("Job '{0}' failed.", "Sales", new Exception("Disk full"));
            ReportJob.SendError("Report failed", body, new long[] { 501, 502, 599 });

            AlertDetails alert = LastAlert();
            Assert.Equal("Ann <ann@example.org>,Bob <bob@example.org>", alert.Recipients);
            Assert.Equal("dont@reply.me", alert.From);
            Assert.Equal("Report failed", alert.Subject);
            // The expected body is the message formatted with the job name, then the exception
            // message, then a fixed closing line, each on its own line.
            Assert.Equal("Job 'Sales' failed." + Environment.NewLine + "Disk full" + Environment.NewLine + "See log for more details.", alert.Body);
            // Without an exception, Unknown Error takes the place of the exception message.
            Assert.StartsWith("Job 'Sales' failed." + Environment.NewLine + "Unknown Error", ReportJob.ErrorBody("Job '{0}' failed.", "Sales", null));
        }

        [Fact]
        public void SendErrorEmail_ReloadsItsAccountsAndSendsFromTheServerAddress()
        {
            PrincipalCache.Accounts[503] = new Principal { PrettyEmailAddress = "old@example.org" };
            ReportJob.SendError("Report failed", "body", new long[] { 503 });
            // The first send has already loaded account 503, so the new address reaches the second
            // alert only if SendError drops the cached accounts before it sends.
            PrincipalCache.Accounts[503] = new Principal { PrettyEmailAddress = "new@example.org" };
            GlobalSettings.ServerSettings["SelraNia.Server"] = new SettingsSection { { "SystemEmail", "system@example.org" } };
            GlobalSettings.IsServer = true;
            try
            {
                ReportJob.SendError("Report failed", "body", new long[] { 503 });
            }
            finally
            {
                // IsServer is static, so it is reset even when the send fails, which keeps the
                // other tests on the default sender.
                GlobalSettings.IsServer = false;
            }

            Assert.Equal("new@example.org", LastAlert().Recipients);
            Assert.Equal("system@example.org", LastAlert().From);
        }
    }
}
