/*
 * Stores a purchase receipt whose data and signature are kept encrypted through StringCipher, and
 * reads the decrypted data as JSON into a UserProfile. The constructor encrypts both strings, then
 * copies the product id out of the parsed profile, which it reaches by decrypting Data again. The
 * profile is built at most once per receipt, on first access.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json.Linq;

namespace Recipes {

    public class PurchaseReceipt : ModelBase {

        private string _productID;
        [Column("product_id")]
        public string ProductId {
            get { return _productID; }
            set { _productID = value; }
        }

        private string _data;
        [Column("data")]
        public string Data {
            get { return _data; }
            set { _data = value; }
        }

        private string _signature;
        [Column("signature")]
        public string Signature {
            get { return _signature; }
            set { _signature = value; }
        }

        private bool _refunded;
        [Column("is_refunded")]
        public bool IsRefunded {
            get { return _refunded; }
            set { _refunded = value; }
        }

        private DateTime? _validated;
        [Column("last_validated")]
        public DateTime? LastValidated {
            get { return _validated; }
            set { _validated = value; }
        }

        private string _status;
        [Column("status")]
        public string Status {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// Decrypts with the same Strings.IAP_Receipt key the constructor encrypts with, so the two
        /// must stay paired. DecodedSignature is paired the same way with Strings.IAP_Signature.
        /// </summary>
        public string DecodedData {
            get {
                return StringCipher.Decrypt(Data, Strings.IAP_Receipt);
            }
        }

        public string DecodedSignature {
            get {
                return StringCipher.Decrypt(Signature, Strings.IAP_Signature);
            }
        }

        private bool _isLocalOnly;
        public bool IsLocalOnly {
            get { return _isLocalOnly; }
            set {
                _isLocalOnly = value;
            }
        }

        public PurchaseReceipt() {
        }

        /// <summary>
        /// Data must be assigned before ProductId is read, because UserProfile parses DecodedData,
        /// which depends on Data.
        /// </summary>
        public PurchaseReceipt(string data, string signature) {
            Data = StringCipher.Encrypt(data, Strings.IAP_Receipt);
            Signature = StringCipher.Encrypt(signature, Strings.IAP_Signature);
            ProductId = UserProfile.ProductId;
        }

        /// <summary>
        /// The profile is cached after the first parse and never reset, so a later change to Data
        /// does not alter a profile already built.
        /// </summary>
        UserProfile _manifest;
        public UserProfile UserProfile {
            get {
                if (_manifest == null) {
                    _manifest = new UserProfile(DecodedData);
                }

                return _manifest;
            }
        }
    }

    public class UserProfile {

        private string _accountUid;
        private string _name;
        private string _email;
        private string _productId;
        private DateTime? _purchaseDate;
        private bool _isPremium;
        private bool _isVerified;
        private string _locale;
        private int _tier;

        public string AccountUid {
            get { return _accountUid; }
            set { _accountUid = value; }
        }

        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        public string Email {
            get { return _email; }
            set { _email = value; }
        }

        public string ProductId {
            get { return _productId; }
            set { _productId = value; }
        }

        public DateTime? PurchaseDate {
            get { return _purchaseDate; }
            set { _purchaseDate = value; }
        }

        public bool IsPremium {
            get { return _isPremium; }
            set { _isPremium = value; }
        }

        public bool IsVerified {
            get { return _isVerified; }
            set { _isVerified = value; }
        }

        public string Locale {
            get { return _locale; }
            set { _locale = value; }
        }

        public int Tier {
            get { return _tier; }
            set { _tier = value; }
        }

        /// <summary>
        /// Parses the argument directly as a JSON object and reads each property under the key held
        /// by the paired Strings constant.
        /// </summary>
        public UserProfile(string base64_EncodedString) {

            JObject parsed = JObject.Parse(base64_EncodedString);

            // For these string casts, a missing key yields null rather than an error.
            AccountUid = (string)parsed[Strings.IAP_Environment];
            Name = (string)parsed[Strings.IAP_BundleID];
            Email = (string)parsed[Strings.iAP_AppVersionID];

            ProductId = (string)parsed[Strings.IAP_ProductId];
            PurchaseDate = DateHelper.ParseDate((string)parsed[Strings.IAP_PurchaseDate]);

            // Unlike the string casts, the bool and int casts throw when the key is missing, so
            // the profile cannot be built from JSON that lacks these fields.
            IsPremium = (bool)parsed[Strings.IAP_IsActive];
            IsVerified = (bool)parsed[Strings.IAP_IsTrial];

            Locale = (string)parsed[Strings.IAP_IsCertValid];
            Tier = (int)parsed[Strings.IAP_ProductCount];
        }
    }
}
