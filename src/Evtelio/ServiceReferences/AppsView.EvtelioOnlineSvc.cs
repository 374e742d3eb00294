// Client of the online service's library calls (service reference "AppsView.EvtelioOnlineSvc").
// The endpoint address comes from the program's .config.
using System.Runtime.Serialization;
using System.ServiceModel;

namespace AppsView.EvtelioOnlineSvc
{
    /// <summary>
    /// The record each library call returns, one per app. Every field is a string taken as the
    /// service sends it, with no parsing here.
    /// </summary>
    [DataContract]
    public class App
    {
        [DataMember] public string PkgId { get; set; }
        [DataMember] public string AppID { get; set; }
        [DataMember] public string BuildUid { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string Category { get; set; }
        [DataMember] public string IconUrl { get; set; }
        [DataMember] public string PkgUrl { get; set; }
    }

    /// <summary>
    /// Name is the contract name the service sees. ConfigurationName is the name the .config
    /// endpoint's contract must give for ClientBase to find its address.
    /// </summary>
    [ServiceContract(Name = "IEvtelioOnlineSvc", ConfigurationName = "AppsView.EvtelioOnlineSvc.IEvtelioOnlineSvc")]
    public interface IEvtelioOnlineSvc
    {
        /// <summary>
        /// Looks up a batch of package ids in one call.
        /// </summary>
        [OperationContract] App[] LibraryAppsById(string userName, string password, string[] pkgIds);
        /// <summary>The catalog's apps of a category; "" for all of them.</summary>
        [OperationContract] App[] LibraryApps(string userName, string password, string category);
        /// <summary>The account's favorites, or null when the user name or password is wrong.</summary>
        [OperationContract] App[] LibraryMyApps(string userName, string password);
        /// <summary>
        /// The only library call that takes no user name or password.
        /// </summary>
        [OperationContract] App[] LibraryPublicApps();
        /// <summary>
        /// add picks adding or removing for every id in pkgIds.
        /// </summary>
        [OperationContract] void LibraryFavorite(string userName, string password, bool add, string[] pkgIds);
        /// <summary>
        /// works carries the user's yes or no from AppsList.VoteRequestIfNeeded.
        /// </summary>
        [OperationContract] void LibraryVote(string userName, string password, string pkgId, bool works);
    }

    /// <summary>
    /// Each method only forwards to Channel, the proxy ClientBase opens, so service faults and
    /// communication errors come out of these calls as exceptions. AppsList creates one client per
    /// call inside a using block.
    /// </summary>
    public class EvtelioOnlineSvcClient : ClientBase<IEvtelioOnlineSvc>, IEvtelioOnlineSvc
    {
        public App[] LibraryAppsById(string userName, string password, string[] pkgIds)
        {
            return Channel.LibraryAppsById(userName, password, pkgIds);
        }

        public App[] LibraryApps(string userName, string password, string category)
        {
            return Channel.LibraryApps(userName, password, category);
        }

        public App[] LibraryMyApps(string userName, string password)
        {
            return Channel.LibraryMyApps(userName, password);
        }

        public App[] LibraryPublicApps()
        {
            return Channel.LibraryPublicApps();
        }

        public void LibraryFavorite(string userName, string password, bool add, string[] pkgIds)
        {
            Channel.LibraryFavorite(userName, password, add, pkgIds);
        }

        public void LibraryVote(string userName, string password, string pkgId, bool works)
        {
            Channel.LibraryVote(userName, password, pkgId, works);
        }
    }
}
