// Client of the online service's account calls (service reference "LoginAccount.EvtelioOnlineSvc").
// The endpoint address comes from the program's .config.
using System.Runtime.Serialization;
using System.ServiceModel;

namespace LoginAccount.EvtelioOnlineSvc
{
    /// <summary>
    /// What AccountCreate returns. With no DataContract attribute, the serializer sends enum
    /// members by name, so the names must match the service's.
    /// </summary>
    public enum MembershipCreateStatus
    {
        Success,
        InvalidUserName,
        InvalidPassword,
        InvalidEmail,
        DuplicateUserName,
        DuplicateEmail,
        DuplicateProviderUserKey,
        ProviderError
    }

    /// <summary>
    /// Sent with AccountCreate and AccountSendActivationEmail; NotInformed is the first member and
    /// so the type's default.
    /// </summary>
    public enum AccountUsageInfo
    {
        NotInformed,
        Personal,
        SmallOrMediumBusiness,
        Educational,
        Governmental
    }

    /// <summary>
    /// Three client options the account stores. They come back inside AccountInfo at login and are
    /// sent back with AccountSetClientSetings.
    /// </summary>
    [DataContract]
    public class ClientSettings
    {
        [DataMember] public bool AutoDownloadMyApps { get; set; }
        [DataMember] public bool OnRemoveDeleteCarrierExe { get; set; }
        [DataMember] public bool ConfirmRemove { get; set; }
    }

    /// <summary>
    /// At login, this carries nothing but the account's ClientSettings.
    /// </summary>
    [DataContract]
    public class AccountInfo
    {
        [DataMember] public ClientSettings ClientSettings { get; set; }
    }

    /// <summary>
    /// The wire Name is the same as the library contract's. ConfigurationName differs, so each
    /// client needs its own endpoint entry in the .config.
    /// </summary>
    [ServiceContract(Name = "IEvtelioOnlineSvc", ConfigurationName = "LoginAccount.EvtelioOnlineSvc.IEvtelioOnlineSvc")]
    public interface IEvtelioOnlineSvc
    {
        /// <summary>The account's info, or null when the user name or password is wrong.</summary>
        [OperationContract] AccountInfo AccountLogin(string userName, string password);
        /// <summary>
        /// subscribeNews is passed as an int, not a bool.
        /// </summary>
        [OperationContract] MembershipCreateStatus AccountCreate(string userName, string password, int subscribeNews, AccountUsageInfo usageInfo);
        /// <summary>
        /// Checks activation with the full credentials, unlike the email call below.
        /// </summary>
        [OperationContract] bool AccountIsActivated(string userName, string password);
        /// <summary>
        /// Needs no password: only the user name and the same usage fields as AccountCreate.
        /// </summary>
        [OperationContract] bool AccountSendActivationEmail(string userName, int subscribeNews, AccountUsageInfo usageInfo);
        /// <summary>
        /// The method name is also the operation name sent to the service, so renaming it changes
        /// the call the service receives.
        /// </summary>
        [OperationContract] void AccountSetClientSetings(string userName, string password, ClientSettings clientSettings);
    }

    /// <summary>
    /// Each method forwards its arguments unchanged to Channel, the proxy ClientBase opens from the
    /// .config endpoint.
    /// </summary>
    public class EvtelioOnlineSvcClient : ClientBase<IEvtelioOnlineSvc>, IEvtelioOnlineSvc
    {
        public AccountInfo AccountLogin(string userName, string password)
        {
            return Channel.AccountLogin(userName, password);
        }

        public MembershipCreateStatus AccountCreate(string userName, string password, int subscribeNews, AccountUsageInfo usageInfo)
        {
            return Channel.AccountCreate(userName, password, subscribeNews, usageInfo);
        }

        public bool AccountIsActivated(string userName, string password)
        {
            return Channel.AccountIsActivated(userName, password);
        }

        public bool AccountSendActivationEmail(string userName, int subscribeNews, AccountUsageInfo usageInfo)
        {
            return Channel.AccountSendActivationEmail(userName, subscribeNews, usageInfo);
        }

        public void AccountSetClientSetings(string userName, string password, ClientSettings clientSettings)
        {
            Channel.AccountSetClientSetings(userName, password, clientSettings);
        }
    }
}
