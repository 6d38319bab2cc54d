// Stand-in for the platform's identity pieces (user directory and thread identities), which cannot be had here.
// The user directory is the file users.txt beside the assemblies: one "name guid" line a user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace Garletor.Enterprise2.Platform
{
    public static class IdentityHelper
    {
        private const string SystemIdentityName = "System";

        public static void SetCurrentThreadToSystemUniqueIdentity()
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(SystemIdentityName), new string[0]);
        }

        public static void SetCurrentThreadUniqueIdentity(Guid userId)
        {
            string name = Users.All().Where(user => user.Value == userId).Select(user => user.Key).SingleOrDefault();
            if (name == null)
            {
                throw new InvalidOperationException("Unknown user id " + userId + ".");
            }

            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(name), new string[0]);
        }
    }

    internal static class Users
    {
        public static Dictionary<string, Guid> All()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt");
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(parts => parts[0], parts => Guid.Parse(parts[1]));
        }
    }
}

namespace Garletor.Enterprise2.Platform.Client.IdentityModel
{
    public class UserManager2011Client
    {
        public Guid GetUserId(string userName)
        {
            Guid userId;
            return Users.All().TryGetValue(userName ?? "", out userId) ? userId : Guid.Empty;
        }
    }
}
