/*
 * Queries WMI for local user accounts and for the signed-in user.
 * GetAllLocalUsersAlongWithCurrentUserInfo adds a given current user name, such as one from
 * GetCurrentUser, to the local account list. Failures are logged, and the caller gets an empty
 * list or string instead of an exception.
 */
using Torritix.DordeTor.Client.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Have common methods to fetch the sytem information
    /// </summary>
    [SupportedOSPlatform("windows")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Cann't mock WMI class the way it is getting used")]
    internal static class SystemInfoUtility
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SystemInfoUtility));

        /// <summary>
        /// Returns all the local users and current user of the system
        /// </summary>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public static List<string> GetAllLocalUsersAlongWithCurrentUserInfo(string currentUser)
        {
            List<string> userList = new List<string>();
            try
            {
                userList = GetAllLocalUsers();
            }
            catch(Exception ex)
            {
                logger.Error($"An error occurred while fetching all the local and current logged on user. Error: {ex.Message}");
            }
            // The current user is appended only when it is non-empty and not already listed under
            // exact, case-sensitive comparison; if the local-account query failed, the list holds
            // just this user.
            if (!string.IsNullOrEmpty(currentUser) && !userList.Exists(x => x == currentUser))
            {
                userList.Add(currentUser);
            }
            return userList;
        }

        /// <summary>
        /// Returns the current logged in user
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentUser()
        {
            string currentUser = string.Empty;
            logger.Info($"Fetching the current logged-in user details...");
            try
            {
                var query = new ObjectQuery("SELECT UserName FROM Win32_ComputerSystem");
                using var searcher = new ManagementObjectSearcher(query);
                using var results = searcher.Get();
                // First throws when the query returns no rows, and the catch then returns an empty
                // string; a null UserName value is returned as null.
                currentUser = (string)results.Cast<ManagementBaseObject>().First()["UserName"];
            }
            catch (Exception ex)
            {
                logger.Error($"An error occurred while fetching the current logged on user details. Error: {ex.Message}");
            }
            return currentUser;
        }

        /// <summary>
        /// Get all local users other than local system
        /// </summary>
        /// <returns></returns>
        private static List<string> GetAllLocalUsers()
        {
            List<string> users = new List<string>();
            // Nothing is caught here; connection or query failures reach the caller, which logs
            // them and keeps its empty list.
            ManagementScope scope = new ManagementScope(@"\\.\root\CIMV2", null);
            scope.Connect();
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_UserAccount WHERE LocalAccount=True");
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            // Only accounts whose Description is missing or empty are kept.
            var collection = results.Cast<ManagementObject>().Where(item => string.IsNullOrEmpty(item["Description"]?.ToString()));
            if (collection != null)
            {
                collection.ToList().ForEach(user =>
                {
                    // Entries take the form Domain\Name, for example Domain "PC1" and Name "Bob"
                    // give "PC1\Bob".
                    users.Add(user["Domain"].ToString() + "\\" + user["Name"].ToString());
                });
            }
            return users;
        }
    }

}
