// Stand-in for the accounting host's libraries: the sign-in. It keeps no user list and accepts any
// non-empty user name and password once an entity service is set.
using System;
using System.Security;
using Sage.Data.CRE;

namespace Sage.Business.AOF {
    public class EntityService {
    }

    public static class EntityServiceFactory {
        public static EntityService Create(CRESession session) {
            return new EntityService();
        }
    }
}

namespace Sage.Business.Security {
    public class UserServices {
        public Sage.Business.AOF.EntityService EntityService { get; set; }
        public string UserIdentifier { get; set; }
        public SecureString ClearTextPassword { get; set; }

        public bool Authenticate() {
            return EntityService != null && !String.IsNullOrEmpty(UserIdentifier)
                && ClearTextPassword != null && ClearTextPassword.Length > 0;
        }
    }

    public static class SecurityServices {
        public static void CachedPasswordPolicy() {
        }
    }
}
