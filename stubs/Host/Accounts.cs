// Plain stand-in of the SelraNia server's accounts and their cache: accounts that the caller puts
// into PrincipalCache.Accounts, with only the members that the library calls.
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.Types
{
    public enum PrincipalTypeEnum
    {
        User,
        Group
    }
}

namespace SelraNia.Common.Entities
{
    public class Principal
    {
        public PrincipalTypeEnum PrincipalType { get; set; }
        public string PrettyEmailAddress { get; set; }
    }

    public class Group : Principal
    {
        public Group()
        {
            PrincipalType = PrincipalTypeEnum.Group;
            Members = new List<Principal>();
        }

        public List<Principal> Members { get; private set; }
    }

    public class AlertDetails
    {
        public AlertDetails(string from, string recipients, string subject, string body)
        {
            From = from;
            Recipients = recipients;
            Subject = subject;
            Body = body;
        }

        public string From { get; private set; }
        /// <summary>
        /// Addresses separated by commas.
        /// </summary>
        public string Recipients { get; private set; }
        public string Subject { get; private set; }
        public string Body { get; private set; }
    }
}

namespace SelraNia.Common.Utilities
{
    public static class PrincipalCache
    {
        static PrincipalCache()
        {
            Accounts = new Dictionary<long, Principal>();
            Wrapper = new PrincipalCacheWrapper();
        }

        /// <summary>
        /// The server's accounts by id, as its account store holds them.
        /// </summary>
        public static Dictionary<long, Principal> Accounts { get; private set; }
        public static PrincipalCacheWrapper Wrapper { get; private set; }

        /// <returns>null for an unknown id.</returns>
        public static Principal GetPrincipal(long id)
        {
            return Wrapper.AccountCache.Get(id);
        }
    }

    public class PrincipalCacheWrapper
    {
        public PrincipalCacheWrapper()
        {
            AccountCache = new AccountCache();
        }

        public AccountCache AccountCache { get; private set; }
    }

    /// <summary>
    /// Keeps each account as first loaded from PrincipalCache.Accounts until it is removed.
    /// </summary>
    public class AccountCache
    {
        readonly Dictionary<long, Principal> _loaded = new Dictionary<long, Principal>();

        internal Principal Get(long id)
        {
            lock (_loaded)
            {
                Principal principal;
                if (!_loaded.TryGetValue(id, out principal) && PrincipalCache.Accounts.TryGetValue(id, out principal))
                {
                    _loaded[id] = principal;
                }
                return principal;
            }
        }

        public void Remove(long[] ids)
        {
            lock (_loaded)
            {
                foreach (long id in ids) { _loaded.Remove(id); }
            }
        }
    }
}
