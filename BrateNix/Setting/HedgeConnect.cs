/*
 * Pairing configuration: fixed connection constants returned as they are, two registry-backed
 * flags, and a channel code and topic that are created in the registry on first read and then
 * kept. GetValue matches detail names case-insensitively, while SetValue writes whatever detail
 * name it gets as the registry value name, with no check of the name and no type check beyond
 * SetRegistryKeyValue's own branches.
 */
using System;
using Utilities.Numbers;

namespace BrateNix.Setting
{
    class HedgeConnect : SpecificSettingKeyBase
    {
        private const string APP_ID = "YOUR_APP_ID";
        private const string KEY = "YOUR_APP_KEY";
        private const string SECRET = "YOUR_APP_SECRET";
        private const string CLUSTER = "eu";
        /// <summary>
        /// Range handed to NumbersHelper.GetRandomNumber for a new channel code; both bounds are
        /// also readable through GetValue.
        /// </summary>
        private const Int32 CHANNELCODE_LOWERBOUND = 100000;
        private const Int32 CHANNELCODE_UPPERBOUND = 1000000;
        private const string CHANNEL_PREFIX = "presence-hedge-pairing-";

        private const string TOPIC = "Topic";

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            // Only bool, int, string and byte[] values are accepted by SetRegistryKeyValue; any
            // other T throws NotSupportedException.
            SetRegistryKeyValue(newValue, settingDetail);
        }

        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "APP_ID":
                    return (T)Convert.ChangeType(APP_ID, typeof(T));
                case "KEY":
                    return (T)Convert.ChangeType(KEY, typeof(T));
                case "SECRET":
                    return (T)Convert.ChangeType(SECRET, typeof(T));
                case "CLUSTER":
                    return (T)Convert.ChangeType(CLUSTER, typeof(T));
                case "CHANNELCODELOWERBOUND":
                    return (T)Convert.ChangeType(CHANNELCODE_LOWERBOUND, typeof(T));
                case "CHANNELCODEUPPERBOUND":
                    return (T)Convert.ChangeType(CHANNELCODE_UPPERBOUND, typeof(T));
                case "CHANNELPREFIX":
                    return (T)Convert.ChangeType(CHANNEL_PREFIX, typeof(T));
                case "ENABLED":
                    return GetRegistryValueSpecialization((T)Convert.ChangeType(false, typeof(T)), "Enabled");
                case "RESETCHANNELCODE":
                    return GetRegistryValueSpecialization((T)Convert.ChangeType(false, typeof(T)), "ResetChannelCode");
                case "CHANNELCODE":
                    return (T)Convert.ChangeType(RetrieveChannelCode<T>(), typeof(T));
                case "TOPIC":
                    return (T)Convert.ChangeType(RetrieveTopic<T>(), typeof(T));
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
            return (T)Convert.ChangeType(string.Empty, typeof(T));
        }

        /// <summary>
        /// Creates the code on first use and then reads it back, so later calls return the same
        /// stored number until the ChannelCode value is deleted or overwritten. The random number
        /// is an int and is stored as a DWord; the read converts it through T and then to int.
        /// </summary>
        private int RetrieveChannelCode<T>()
        {
            if (!RegistryKeyExists("ChannelCode"))
            {
                SetRegistryKeyValue(NumbersHelper.GetRandomNumber(CHANNELCODE_LOWERBOUND, CHANNELCODE_UPPERBOUND), "ChannelCode");
            }

            return Convert.ToInt32(GetRegistryValueSpecialization<T>((T) Convert.ChangeType(0, typeof(T)), "ChannelCode"));
        }

        private string RetrieveTopic<T>()
        {
            if (!RegistryKeyExists(TOPIC))
            {
                // Example: a new GUID's 36-character text loses its four hyphens, leaving 32
                // hexadecimal characters stored as a string value.
                SetRegistryKeyValue(Guid.NewGuid().ToString().Replace("-",string.Empty), TOPIC);
            }

            return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof (T)), TOPIC).ToString();
        }

    }
}
