using System.Runtime.Serialization;

namespace ALRELIA.GP.Web.FendevoServer
{
    /// <summary>
    /// What the server answers to every operation.
    /// </summary>
    [DataContract]
    public class ResultCode
    {
        [DataMember]
        public CodeType Code { get; set; }

        /// <summary>
        /// Code 0 prints as one of Success, OK or GP_SUCCESS; the language does not fix which, so
        /// compare the value, not the text.
        /// </summary>
        public override string ToString()
        {
            return Code.ToString();
        }
    }

    /// <summary>
    /// Success, OK and GP_SUCCESS are one value: the callers test each of the three names.
    /// </summary>
    [DataContract]
    public enum CodeType
    {
        [EnumMember]
        Success = 0,
        /// <summary>
        /// These are aliases of Success, so comparing Code with any of the three names gives the
        /// same result.
        /// </summary>
        OK = Success,
        GP_SUCCESS = Success,
        [EnumMember]
        InvalidHash = 1,
        [EnumMember]
        NotFound = 2,
        [EnumMember]
        Error = 3
    }

    /// <summary>
    /// What the DiamondCode of a FendevoInfo names.
    /// </summary>
    public enum IDType
    {
        DiamondCode,
        Ritwik
    }
}
