/*
 * Wraps a remote REST API for customers, cards, points, sales, gains and notifications, and syncs
 * it with the local member database. Every call builds an HttpWebRequest, signs it through
 * MakeHeadersRequest, and serializes the nested data-contract classes to JSON with
 * DataContractJsonSerializer. The constructor must run first: it reads the settings, normalizes
 * the host, and calls InitShop to get the shop uuid and key that every shop-signed call after that
 * needs. It also fills the process-wide country maps from the local database. The higher-level
 * methods read members and cards over SQL, push or pull through the raw calls, and queue newly
 * learned remote customer ids to the replicator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using TemplateObjet.ParamsControl;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;
using RepGestionSQL;
using TemplateObjet.API;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Holds connection settings and shop credentials for one instance, plus the page counter used
    /// by GetClientsPage; the country maps are static and shared by all instances.
    /// </summary>
    public class FidelisaApi
    {
        /// <summary>
        /// Supplies the per-request token that goes into each signature, so two calls with the same
        /// identity still carry different signed values.
        /// </summary>
        private Random rnd = new Random();
        private string _provider = "";
        private string _providerKey = "";
        private string _shop = "";
        private string _shopKey = "";
        private string _mailShop = "";

        /// <summary>
        /// The constructor overwrites this default with the configured host after URLCorrecte has
        /// normalized it.
        /// </summary>
        private string _HOST_FIDELISA = "https://api-preprod.fidelisa.com";


        /// <summary>
        /// Last page number requested by GetClientsPage; GetClientsInitPage resets it to zero.
        /// </summary>
        private int _CptPage = 0;

        /// <summary>
        /// Builds the signature header value in three layers: Base64 of the ASCII request text,
        /// then HMAC-SHA1 of that Base64 text keyed with the ASCII secret, then lowercase hex. For
        /// example, the 20-byte hash gives 40 hex characters, which Base64 turns into a
        /// 56-character header value.
        /// </summary>
        string SignRequest(string request, string secretKey)
        {
            // The HMAC is computed over this Base64 form, not over the raw request text, so the
            // server has to apply the same encoding before checking.
            string data = Convert.ToBase64String(Encoding.ASCII.GetBytes(request));
            var encoding = new ASCIIEncoding();
            var keyByte = encoding.GetBytes(secretKey);
            var hmac = new HMACSHA1(keyByte);
            hmac.Initialize();
            var bytes = encoding.GetBytes(data);
            var hash = hmac.ComputeHash(bytes);
            // BitConverter yields "AB-CD-..."; removing the dashes and lowering the case gives
            // plain lowercase hex, which the last step Base64-encodes again.
            string ret = BitConverter.ToString(hash).Replace("-", "").ToLower();
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(ret));
        }

        /// <summary>
        /// Adds the token and the provider-level signature to every request. The shop-level pair is
        /// added only when withshop is true, because InitShop runs before the shop uuid and key are
        /// known.
        /// </summary>
        public void MakeHeadersRequest(HttpWebRequest request, bool withshop = false)
        {
            // Sets the timeout in milliseconds: 1000 * 180 gives three minutes for each
            // synchronous call.
            request.Timeout = 1000 * 180;
            // Returns a token from 0 to 99999998; its decimal text is appended to the identity
            // before signing, so provider "p" with token 42 signs "p42".
            int token = this.rnd.Next(99999999);

            request.Headers.Add("FIDELISA_JETON", token.ToString());
            request.Headers.Add("FIDELISA_PROVIDER", _provider);
            request.Headers.Add("FIDELISA_PROVIDER_KEY", SignRequest(_provider + token, _providerKey));

            // _shop and _shopKey come from the constructor's InitShop result; they stay empty when
            // that call failed.
            if (withshop)
            {
                request.Headers.Add("FIDELISA_APIUSER", _shop);
                request.Headers.Add("FIDELISA_APIUSER_KEY", SignRequest(_shop + token, _shopKey));
            }
        }

        #region DataContract

        /// <summary>
        /// Every DataMember in these classes has EmitDefaultValue set to false, so null strings and
        /// nullable numbers are left out of outgoing JSON instead of being sent as null.
        /// </summary>
        [DataContract]
        public class program
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string title;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string uuid;
        }

        /// <summary>
        /// Carries no DataContract attribute, so the serializer maps its public field by name to
        /// the "programs" key of the response.
        /// </summary>
        public class Programs
        {
            public List<program> programs = new List<program>();
        }

        [DataContract]
        public class shop
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string title;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string uuid;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string key;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string user_email;
        }

        public class Shops
        {
            public List<shop> shops = new List<shop>();
        }

        [DataContract]
        public class categories
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal1;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal2;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal3;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal4;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal5;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal6;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal7;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal8;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string subtotal9;
        }

        /// <summary>
        /// Serves both as the request body of PostClient (inside the Customer wrapper) and as the
        /// parsed response of several calls.
        /// </summary>
        [DataContract]
        public class customer
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string uuid;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string email;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string phone;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string created_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string updated_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string first_name;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string last_name;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string gender;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? birth_day;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? birth_month;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string local_phone;
            /// <summary>
            /// Being a plain bool with EmitDefaultValue false, a false value is omitted from the
            /// JSON, and only true is ever written.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public bool init_sms_sent;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public bool init_mail_sent;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string communication_channel;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public bool? disallow_message;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string country;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string note;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string address1;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string address2;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string zipcode;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string city;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string country_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? birth_year;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? points;
            /// <summary>
            /// Like the other plain bools here, false is never written, so PostClient's explicit
            /// false sends nothing for this key.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public bool replace_points;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string reason;
            /// <summary>
            /// The initializer only runs for objects built in code; DataContractJsonSerializer does
            /// not run field initializers when it creates objects from JSON. A non-null empty list
            /// is still written as an empty array.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<card> cards = new List<card>();
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string third_id;

            /// <summary>
            /// Used as the warning text when PostClient(ctx, ...) fails, so the log shows which
            /// customer could not be sent.
            /// </summary>
            public override string ToString()
            {
                return this.uuid + " " + this.last_name + " " + this.first_name + " " + this.email + " " + this.phone;
            }
        }



        /// <summary>
        /// Maps the "customers" key of list responses; also used for each page of the paged
        /// listing.
        /// </summary>
        public class Customers
        {
            public List<customer> customers = new List<customer>();
        }

        /// <summary>
        /// Receives only the page count when the listing is called with pages=t.
        /// </summary>
        public class Pages
        {
            public int pages;
        }

        /// <summary>
        /// Wraps a customer so that the request body becomes {"customer": {...}}.
        /// </summary>
        public class Customer
        {
            public customer customer;
        }
        [DataContract]
        public class card
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string uuid;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string title;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? points;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string expired_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string card_number;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string card_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string status_name;
        }
        public class Cards
        {
            public List<card> cards = new List<card>();
        }


        [DataContract]
        public class rulebasi
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string type;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string item;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string exclude_discount;
        }

        public class Rulebasis
        {
            public List<rulebasi> rulebasis = new List<rulebasi>();
        }

        [DataContract]
        public class detail
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string type;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string amount;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? quantity;
        }

        /// <summary>
        /// As a List subclass this type is serialized as a JSON array of its own items; the inner
        /// details field is not part of that array.
        /// </summary>
        public class Details : List<detail>
        {
            public List<detail> details = new List<detail>();
        }

        [DataContract]
        public class errors
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string type;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string item;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string amount;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? quantity;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string error;
        }



        [DataContract]
        public class bill
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string total;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string customer_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public Details details = new Details();
            /// <summary>
            /// Without a DataMember attribute inside a DataContract class, this field is neither
            /// written to the request nor filled from the response.
            /// </summary>
            public errors errors = new errors();
        }

        /// <summary>
        /// Body of a points adjustment sent by SetPoint; points carries the signed difference
        /// computed in PostPoint, or an override.
        /// </summary>
        [DataContract]
        public class correction
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? points;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string customer_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string card_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? replace_points;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string reason;
        }

        /// <summary>
        /// The list is filled by GetGains(string), which reads a bare JSON array and copies it in,
        /// rather than by the deserializer.
        /// </summary>
        public class Gains
        {
            public List<Gain> Gain = new List<Gain>();
        }

        [DataContract]
        public class Gain
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string uuid;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string customer_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string vendor_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string type;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string title;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string gived_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string created_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string updated_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string expired_at;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string account_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string card_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string image_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string price;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string points;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string discount;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string web;
        }
        #endregion

        #region ApiFidelisa

        /// <summary>
        /// Registers or fetches the shop for the given mail. It is signed with provider headers
        /// only, because its returned uuid and key are what the constructor stores to sign all
        /// later shop-level calls.
        /// </summary>
        public shop InitShop(string shopMail)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/shops/init");

            request.Method = "POST";

            // Passes withshop false on purpose, since no shop credentials exist yet at this point.
            MakeHeadersRequest(request);


            request.ContentType = "application/json; charset=utf-8";

            // Only user_email is set; the null fields are left out, so the body is just that one
            // key.
            shop shop = new shop();
            shop.user_email = shopMail;

            DataContractJsonSerializer ds = new DataContractJsonSerializer(shop.GetType());
            MemoryStream ms = new MemoryStream();
            ds.WriteObject(ms, shop);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();

            // GetResponse throws a WebException on an HTTP error status, so a failed registration
            // surfaces in the constructor's catch.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(shop));

                return deserializer.ReadObject(response.GetResponseStream()) as shop;
            }
        }

        /// <summary>
        /// Plain GET calls like this one only need the shop-signed headers and a response type; any
        /// non-success status throws from GetResponse.
        /// </summary>
        public shop GetShop(string uuid)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/shops/" + uuid) as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(shop));

                return deserializer.ReadObject(response.GetResponseStream()) as shop;
            }
        }

        public Shops GetShops()
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/shops") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Shops));

                return deserializer.ReadObject(response.GetResponseStream()) as Shops;
            }
        }

        public categories GetCategories()
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/categories") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(categories));

                return deserializer.ReadObject(response.GetResponseStream()) as categories;
            }
        }

        public Programs GetPrograms()
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/shops/programs") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Programs));

                return deserializer.ReadObject(response.GetResponseStream()) as Programs;
            }
        }


        /// <summary>
        /// Creates or updates a remote customer and chooses between them from the uuid. A null or
        /// empty uuid sends POST to /api/customers; any other value sends PUT to
        /// /api/customers/{uuid}.
        /// </summary>
        public customer PostClient(customer customer)
        {
            string urlCommand = this._HOST_FIDELISA + "/api/customers";
            // The same test is repeated for the method below, so the URL and the HTTP verb always
            // agree.
            if (customer.uuid != null && customer.uuid != "")
            {
                urlCommand += "/" + customer.uuid;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlCommand);

            if (customer.uuid != null && customer.uuid != "")
            {
                request.Method = "PUT";
            }
            else
            {
                request.Method = "POST";
            }

            MakeHeadersRequest(request, true);

            request.ContentType = "application/json; charset=utf-8";

            // The body is wrapped under a "customer" key, but the response below is read as a bare
            // customer object.
            Customer clt = new Customer();
            clt.customer = customer;
            DataContractJsonSerializer ds = new DataContractJsonSerializer(clt.GetType());
            MemoryStream ms = new MemoryStream();
            ds.WriteObject(ms, clt);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(customer));

                return deserializer.ReadObject(response.GetResponseStream()) as customer;
            }
        }

        public customer GetClient(string uuid)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + uuid) as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(customer));

                return deserializer.ReadObject(response.GetResponseStream()) as customer;
            }
        }

        /// <summary>
        /// Sends DELETE for the given uuid and ignores the response body; an error status still
        /// throws from GetResponse.
        /// </summary>
        public void DeleleClient(string uuid)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + uuid) as HttpWebRequest;

            request.Method = "DELETE";

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {

            }
        }

        /// <summary>
        /// Lists customers changed since the given date, with their cards expanded
        /// (extend_cards=t). The date text comes from StringSQL.FormatSQLDate.
        /// </summary>
        public Customers GetClients(DateTime DateModification)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers?extend_cards=t&date_update=" + StringSQL.FormatSQLDate(DateModification)) as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Customers));

                return deserializer.ReadObject(response.GetResponseStream()) as Customers;
            }
        }

        /// <summary>
        /// First step of paged listing. It resets the page counter and asks only for the page count
        /// at 500 customers per page; pass the same date to GetClientsPage afterwards.
        /// </summary>
        public int GetClientsInitPage(DateTime DateModification)
        {
            this._CptPage = 0;
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers?extend_cards=t&date_update=" + StringSQL.FormatSQLDate(DateModification) + "&pages=t&perpage=500") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Pages));

                return (deserializer.ReadObject(response.GetResponseStream()) as Pages).pages;
            }
        }

        /// <summary>
        /// Requests the next page after the one fetched last. The counter is incremented before
        /// use, so after GetClientsInitPage the calls request page=1, page=2, page=3, and so on.
        /// Call it once per page reported by the init call.
        /// </summary>
        public Customers GetClientsPage(DateTime DateModification)
        {
            // The pre-increment in the URL is the only place that advances _CptPage, so skipping
            // this call or calling it twice shifts every following page.
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers?extend_cards=t&date_update=" + StringSQL.FormatSQLDate(DateModification) + "&page=" + ++this._CptPage + "&perpage=500") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Customers));

                return deserializer.ReadObject(response.GetResponseStream()) as Customers;
            }
        }

        public Customers GetClients()
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Customers));

                return deserializer.ReadObject(response.GetResponseStream()) as Customers;
            }
        }
        /// <summary>
        /// Returns the cards of one remote customer. PostPoint, GetPoint and
        /// AffectationDuCodeCodeBarres match these cards to local card types by title.
        /// </summary>
        public Cards GetClientCards(string uuid)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + uuid + "/cards") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Cards));

                return deserializer.ReadObject(response.GetResponseStream()) as Cards;
            }
        }

        /// <summary>
        /// Posts a card, usually with only uuid and card_number set, to the customer's card_number
        /// endpoint. Null fields are omitted from the body.
        /// </summary>
        public card SetClientCards(string uuid_customer, card card)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + uuid_customer + "/card_number");

            request.Method = "POST";

            MakeHeadersRequest(request, true);
            request.ContentType = "application/json; charset=utf-8";

            DataContractJsonSerializer ds = new DataContractJsonSerializer(card.GetType());
            MemoryStream ms = new MemoryStream();
            ds.WriteObject(ms, card);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(card));

                return deserializer.ReadObject(response.GetResponseStream()) as card;
            }
        }

        private void test(HttpWebResponse response)
        {
            StreamReader sr = new StreamReader(response.GetResponseStream());
            StringBuilder Builder = new StringBuilder();
            while (!sr.EndOfStream)
            {
                Builder.AppendLine(sr.ReadLine());
            }
            string results = Builder.ToString();
        }


        /// <summary>
        /// Sends an expiry date for the given customer id with reset set to true. The JSON is built
        /// by hand and goes to the same /api/customers endpoint that PostClient uses for creation.
        /// </summary>
        public customer SetDateExpiredCards(string uuid, DateTime DateEx)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/customers");

            request.Method = "POST";

            MakeHeadersRequest(request, true);
            request.ContentType = "application/json; charset=utf-8";

            MemoryStream ms = new MemoryStream();

            // Year, month and day are written without zero padding, so month 3 and day 5 give
            // "-3-5". The uuid is inserted as is, without JSON escaping.
            string jsonString = string.Format("{{ \"id\" : \"{0}\",  \"date\" : \"{1}-{2}-{3}\", \"reset\" : true }}",uuid, DateEx.Year, DateEx.Month, DateEx.Day );

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(customer));

                return deserializer.ReadObject(response.GetResponseStream()) as customer;
            }
        }

        public Rulebasis GetRuleBasis()
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/rulebasis") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Rulebasis));

                return deserializer.ReadObject(response.GetResponseStream()) as Rulebasis;
            }
        }

        /// <summary>
        /// Posts a sale as a bill. The details list goes out as a JSON array, and the server's
        /// reply is read back into a new bill.
        /// </summary>
        public bill CreateSales(bill bill)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/sales");

            request.Method = "POST";

            MakeHeadersRequest(request, true);
            request.ContentType = "application/json; charset=utf-8";

            DataContractJsonSerializer ds = new DataContractJsonSerializer(bill.GetType());
            MemoryStream ms = new MemoryStream();
            ds.WriteObject(ms, bill);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(bill));

                return deserializer.ReadObject(response.GetResponseStream()) as bill;
            }
        }

        /// <summary>
        /// Posts one points correction and returns the server's view of it. PostPoint calls it only
        /// for non-zero amounts.
        /// </summary>
        public correction SetPoint(correction correction)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/corrections");

            request.Method = "POST";
            MakeHeadersRequest(request, true);
            request.ContentType = "application/json; charset=utf-8";

            DataContractJsonSerializer ds = new DataContractJsonSerializer(correction.GetType());
            MemoryStream ms = new MemoryStream();
            ds.WriteObject(ms, correction);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(correction));

                return deserializer.ReadObject(response.GetResponseStream()) as correction;
            }
        }

        /// <summary>
        /// Gets the customer's gains. The id is trimmed before it goes into the path, so keys read
        /// with padding from the database still form a valid URL.
        /// </summary>
        public Gains GetGains(string customer_id)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + customer_id.Trim() + "/gains") as HttpWebRequest;

            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                // This endpoint answers with a top-level JSON array, so it is read as Gain[] and
                // then copied into the Gains wrapper.
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Gain[]));
                object Objresponse = deserializer.ReadObject(response.GetResponseStream());
                Gains gains = new Gains(); ;
                gains.Gain.AddRange(Objresponse as Gain[]);

                return gains;
            }
        }

        /// <summary>
        /// Marks a gain as used through a GET on its /valid path; UnConsommationGain reverses this
        /// through /unvalid.
        /// </summary>
        public void ConsommationGain(string customer_id, string gain_id )
        {
            // A null gain id returns without any request; the customer id is not checked and is
            // trimmed below.
            if (gain_id == null)
                return;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + customer_id.Trim() + "/gains/" + gain_id.Trim() + "/valid");

            request.Method = "GET";
            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
            }
        }

        /// <summary>
        /// Unlike ConsommationGain, there is no null check here, so a null gain_id throws at Trim.
        /// </summary>
        public void UnConsommationGain(string customer_id, string gain_id)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this._HOST_FIDELISA + "/api/customers/" + customer_id.Trim() + "/gains/" + gain_id.Trim() + "/unvalid");

            request.Method = "GET";
            MakeHeadersRequest(request, true);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {

            }
        }

        /// <summary>
        /// Sends one alert to one customer. Only the message is escaped; the id is inserted into
        /// the JSON as is.
        /// </summary>
        public void SetNotifications(string customer_id, string message)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/notifications") as HttpWebRequest;

            request.Method = "POST";

            MakeHeadersRequest(request, true);
            request.ContentType = "application/json; charset=utf-8";


            // The message is escaped as a JSON string.
            string jsonString = string.Format("{{ \"customer\" : \"{0}\",  \"alert\" : \"{1}\" }}", customer_id, HttpUtility.JavaScriptStringEncode(message));

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();


            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {

            }
        }

        /// <summary>
        /// Sends one alert to every member of a program, using a program key instead of a customer
        /// key in the body.
        /// </summary>
        public void SetProgramNotifications(string program, string message)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/notifications") as HttpWebRequest;

            request.Method = "POST";

            MakeHeadersRequest(request, true);



            // JavaScriptStringEncode escapes quotes, backslashes and control characters, so the
            // message cannot break out of its JSON string.
            string jsonString = string.Format("{{ \"program\" : \"{0}\",  \"alert\" : \"{1}\" }}", program, HttpUtility.JavaScriptStringEncode(message));

            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(jsonString);
            sw.Close();


            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {

            }
        }

        /// <summary>
        /// Writes one message for several customers. The identifiers go one per line, separated by
        /// commas, in a JSON array. With an empty list the array holds nothing.
        /// </summary>
        public void SetNotifications(List<string> ensemble, string message)
        {
            HttpWebRequest request = WebRequest.Create(this._HOST_FIDELISA + "/api/notifications") as HttpWebRequest;
            request.Method = "POST";
            MakeHeadersRequest(request, true);

            
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("{");
            sb.AppendLine("\"customers\" : [");

            // A comma goes before every item except the first. For ["a", "b"] the array lines are
            // "a", then a comma, then "b", with no trailing comma.
            int numItems = 0;
            foreach(string str in ensemble)
            {
                if(numItems != 0)
                {
                    sb.AppendLine(",");
                }
                sb.Append("\"");
                sb.Append(str);
                sb.Append("\"");
                numItems++;
            }
            // Ends the last item's line before the closing bracket; with no items this just leaves
            // a blank line inside the array.
            sb.AppendLine("");
            sb.AppendLine("],");

            sb.AppendFormat(" \"alert\" : \"{0}\" ", HttpUtility.JavaScriptStringEncode(message));
            sb.AppendLine(" }");


            StreamWriter sw = new StreamWriter(request.GetRequestStream());

            sw.Write(sb.ToString());
            sw.Close();

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {

            }
        }


        #endregion

        #region FonctionProgramme
        /// <summary>
        /// Set when InitShop fails in the constructor. The database-driven methods below check it
        /// first and return early or return a default, so they make no calls without shop
        /// credentials.
        /// </summary>
        private bool _IsError = false;
        /// <summary>
        /// With CacheErreur true, a failed connection is only recorded in _IsError and the object
        /// is still built; with false, the error is rethrown wrapped. On success the shop uuid and
        /// key are stored for every later signed call.
        /// </summary>
        public FidelisaApi(ContexteMetier ContexteMetier, bool CacheErreur = true)
        {
            _provider = ContexteMetier.UserParams.LocalComportement.FidelisaProvider.Trim();
            _providerKey = ContexteMetier.UserParams.LocalComportement.FidelisaProviderKey.Trim();
            _mailShop = ContexteMetier.UserParams.LocalComportement.FidelisaMail.Trim();

            _HOST_FIDELISA = URLCorrecte(ContexteMetier.UserParams.LocalComportement.FidelisaHost.Trim());

            shop shop = null;
            // This is the only network call during construction, and every shop-signed method
            // depends on its result.
            try
            {
                shop = this.InitShop(_mailShop);
            }
            catch (Exception ex)
            {
                this._IsError = true;
                // Callers that pass false get an exception and no usable instance; others must
                // rely on the _IsError checks.
                if (!CacheErreur)
                    throw new Exception("Erreur de connexion", ex);
            }

            // Copies the credentials only on success; after a failure they stay empty strings.
            if (!this._IsError)
            {
                this._shop = shop.uuid;
                this._shopKey = shop.key;
            }

            // Mutex is static like the dictionaries, so the first instance fills them while the
            // others wait.
            lock (Mutex)
            {
                if (PaysFidelisa == null)
                {
                    PaysFidelisa = new Dictionary<string, long>();
                    NoPaysFidelisa = new Dictionary<long, string>();
                    this.InfoPays(ContexteMetier);
                }
            }

        }

        /// <summary>
        /// A non-empty configured mail is what marks the feature as enabled; the mail is trimmed,
        /// so whitespace alone counts as disabled.
        /// </summary>
        public static bool IsFidelisa(IParamsValues IParamsValues)
        {
            return (IParamsValues.LocalComportement.FidelisaMail.Trim() != "");
        }

        private string URLCorrecte(string URL)
        {
            // Trailing separators are removed first, so appending "/api/..." never produces a
            // doubled slash.
            URL = URL.TrimEnd(new char[] { '/', '\\' });
            int i;
            // The pattern is two backslashes, checked before "//"; everything after the first
            // separator found is kept as the host part.
            if ((i = URL.IndexOf("\\\\")) >= 0)
            {
                URL = "https://" + URL.Substring(i + 2);
            }
            else if ((i = URL.IndexOf("//")) >= 0)
            {
                URL = "https://" + URL.Substring(i + 2);
            }
            else
            {
                URL = "https://" + URL;
            }

            return URL;
        }

        /// <summary>
        /// Process-wide maps between lowercase two-letter country keys and local no_pays numbers;
        /// NoPaysFidelisa holds the same pairs with uppercase keys. They are filled once by the
        /// first instance under Mutex.
        /// </summary>
        public static Dictionary<string, long> PaysFidelisa;
        public static Dictionary<long, string> NoPaysFidelisa;

        /// <summary>
        /// Guards both creating and refilling the static maps. The constructor already holds it
        /// when it calls InfoPays, and C# locks are re-entrant for the same thread.
        /// </summary>
        private static object Mutex = new object();

        /// <summary>
        /// Rebuilds both country maps from non-quarantined rows of the pays table. It must only run
        /// after the dictionaries exist, which the constructor ensures.
        /// </summary>
        public void InfoPays(ContexteMetier ctx)
        {
            lock (Mutex)
            {
                PaysFidelisa.Clear();
                NoPaysFidelisa.Clear();
                ctx.SQLReader(@"SELECT no_pays, codeiso  FROM pays WHERE quarantaine = 0", (SQLReaderResult data) =>
                {
                    // The key is the part after the first '-'. For example, "ab-CD" gives the key
                    // "cd", stored as "cd" in PaysFidelisa and "CD" in NoPaysFidelisa; a code with
                    // no '-' gives an empty key and is skipped.
                    string[] reg = data.DataReader.GetString(1).Split(new char[] { '-' });
                    string key = "";

                    if (reg.Length > 1)
                        key = reg[1].ToLower();

                    // When two rows share a key, the first one read wins, and later rows with that
                    // key are ignored in both maps.
                    if (key != "")
                        if (!PaysFidelisa.ContainsKey(key))
                        {
                            PaysFidelisa.Add(key, data.DataReader.GetInt64(0));
                            NoPaysFidelisa.Add(data.DataReader.GetInt64(0), key.ToUpper());
                        }

                });
            }
        }

        /// <summary>
        /// Turns a local country number into an uppercase code, falling back to "FR" for any number
        /// not in the map.
        /// </summary>
        public string GetCountry(long no_pays)
        {
            if (NoPaysFidelisa.ContainsKey(no_pays))
            {
                return NoPaysFidelisa[no_pays];
            }
            return "FR";
        }

        /// <summary>
        /// Maps the same code onto the numeric country_id text: "BE" gives "4", "CH" gives "2", and
        /// every other code, including the "FR" fallback, gives "1".
        /// </summary>
        public string GetCountry_Id(long no_pays)
        {
            string Country;
            if (NoPaysFidelisa.ContainsKey(no_pays))
            {
                Country = NoPaysFidelisa[no_pays];
            }
            else
            {
                Country = "FR";
            }

            switch (Country)
            {
                case "BE":
                    return "4";
                case "CH":
                    return "2";
                default:
                    return "1";
            }
        }

        /// <summary>
        /// Turns a remote country value back into a local no_pays. The numeric ids "1", "4" and "2"
        /// are first turned into FR, BE and CH; any other value is looked up in lowercase.
        /// </summary>
        public long GetPays(string Country)
        {
            if (Country == null)
                return 1949696L;

            // Numeric strings other than those three, such as "3", pass through unchanged, miss
            // the lookup and return the fallback.
            if (FormatString.IsInt64(Country))
            {
                switch(Country)
                {
                    case "1":
                        Country = "FR";
                        break;
                    case "4":
                        Country = "BE";
                        break;
                    case "2":
                        Country = "CH";
                        break;
                }
            }
            // Lookup keys are lowercase, so "BE", "be" and the translated "4" all resolve to the
            // same entry.
            if (PaysFidelisa.ContainsKey(Country.ToLower()))
            {
                return PaysFidelisa[Country.ToLower()];
            }
            return 1949696L;
        }

        /// <summary>
        /// Fills missing card numbers on the remote side. For each remote card whose card_number is
        /// exactly "", it looks up the highest local code among the member's cards whose type label
        /// contains the card title, and posts that code for that card uuid.
        /// </summary>
        public void AffectationDuCodeCodeBarres(ContexteMetier ctx, Cards Cards, long no_membre, customer customer)
        {
            if (_IsError)
                return;
            foreach (card carte in Cards.cards)
            {
                // Only an empty string triggers the lookup; a null card_number is skipped.
                if (carte.card_number == "")
                {
                    // The title is lowercased and its quotes are doubled before it goes into the
                    // ilike pattern. For example, "Gold" matches any type label containing "gold",
                    // in any case.
                    ctx.SQLReader(string.Format(@"SELECT COALESCE(MAX(code), '')
FROM carte as c  
LEFT JOIN codecarte USING(no_carte)
LEFT JOIN typecarte as tc USING(no_typecarte)
LEFT JOIN code as c1 USING(no_code) 
WHERE c.no_membre = {0} and tc.libelle ilike '%{1}%' 
                        ", no_membre, carte.title.ToLower().Replace("'", "''"))
                        , (SQLReaderResult data) =>
                    {
                        // COALESCE with MAX returns exactly one row, and an empty result means no
                        // code was found, so no request is sent in that case.
                        card card = new card();
                        card.card_number = data.DataReader.GetString(0).Trim();
                        card.uuid = carte.uuid;
                        if (card.card_number != "")
                        {

                            SetClientCards(customer.uuid, card);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Fetches the customer's current remote cards first, so the overload above sees which card
        /// numbers are still empty.
        /// </summary>
        public void AffectationDuCodeCodeBarres(ContexteMetier ctx, long no_membre, customer customer)
        {
            AffectationDuCodeCodeBarres(ctx, this.GetClientCards(customer.uuid), no_membre, customer);
        }

        /// <summary>
        /// Pushes one local member to the remote side. It builds a customer from the member row,
        /// creates it or updates it, fills any missing card numbers, and records a newly assigned
        /// remote uuid locally. No request is made when the member is quarantined or has neither
        /// mail nor phone.
        /// </summary>
        public void PostClient(ContexteMetier ctx, long no_membre, string tag1 = null)
        {
            if (this._IsError)
                return;
            customer customer = null;
            // The last column is the cached remote key, or '' when the member was never sent. An
            // empty key makes PostClient(customer) POST, and a known key makes it PUT.
            ctx.SQLReader(string.Format(@"SELECT nom, prenom , adresse1, adresse2, code_postal, ville, no_pays, sexe, m.tel1, m.mail, jj1, mm1, aa1, (m.flag & 1) = 0, m.memo, n_point, m.no_membre, COALESCE((SELECT MAX(cle) FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '')
FROM membre as m
LEFT JOIN carte USING(no_membre)
LEFT JOIN familleclient USING(no_familleclient) 
LEFT JOIN adresses USING(no_adresses)

WHERE m.quarantaine = 0 and (m.mail <> '' or m.tel1 <> '') AND m.no_membre = {0}", no_membre)
                , (SQLReaderResult data) =>
                {
                    customer = new customer();
                    customer.last_name = data.DataReader.GetString(0);
                    customer.first_name = data.DataReader.GetString(1);
                    customer.address1 = data.DataReader.GetString(2);
                    customer.address2 = data.DataReader.GetString(3);
                    customer.zipcode = data.DataReader.GetString(4);
                    customer.city = data.DataReader.GetString(5);
                    customer.country = this.GetCountry(data.DataReader.GetInt64(6));
                    customer.country_id = this.GetCountry_Id(data.DataReader.GetInt64(6));
                    customer.gender = GetGenre(data.DataReader.GetInt32(7));
                    customer.phone = data.DataReader.GetString(8);
                    customer.email = data.DataReader.GetString(9);
                    customer.birth_day = data.DataReader.GetInt32(10);
                    customer.birth_month = data.DataReader.GetInt32(11);
                    customer.birth_year = data.DataReader.GetInt32(12);
                    // Column 13 is true when bit 1 of the flag is clear. For example, flag 2 gives
                    // true and disallow_message false, while flag 3 gives false and
                    // disallow_message true.
                    customer.disallow_message = !data.DataReader.GetBoolean(13);
                    customer.note = data.DataReader.GetString(14);
                    customer.replace_points = false;
                    // When the joins return several rows, each one rebuilds customer, so the
                    // values of the last row read are the ones sent.
                    customer.uuid = data.DataReader.GetString(17);
                    if (tag1 != null)
                        customer.third_id = tag1;
                });

            // customer stays null when the query returned no row, so nothing is sent.
            if (customer != null)
            {
                try
                {
                    customer cus = this.PostClient(customer);
                    // Uses the server's reply when it carries a uuid, and otherwise falls back to
                    // the local customer, so the card lookup always has an id to post against.
                    this.AffectationDuCodeCodeBarres(ctx, no_membre, cus.uuid == null ? customer : cus);

                    // Records the mapping only on the first send, when the local key was empty and
                    // the server returned one; this way later calls will PUT instead of POST
                    // again.
                    if (customer.uuid == "" && cus.uuid != null)
                    {
                        Instructions ins = new Instructions();
                        ins.Add(new InsInsertMagic("cachemembre", new Field("cle", cus.uuid), new Field("no_membre", no_membre)));
                        // The cachemembre insert is queued through the replicator at low priority
                        // instead of being written directly.
                        ctx.SendToReplicateur(ins, Constantes.RepPriorities.LOW, Constantes.JobTypes.PATCH);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the send, the card fill or the queueing is logged as a
                    // warning with the customer's summary and is not rethrown.
                    ctx.Logs.Warning(e, customer.ToString());
                }
            }
        }

        /// <summary>
        /// Maps the local sexe code to the gender text sent remotely: 1 gives "Boy", 2 gives
        /// "Girl", and any other value gives an empty string.
        /// </summary>
        public string GetGenre(int sexe)
        {
            switch (sexe)
            {
                case 1: return "Boy";
                case 2: return "Girl";
                default: return "";
            }
        }

        /// <summary>
        /// Aligns remote points with the local card. For each remote card whose lowercase title
        /// appears among the local card type's ';'-separated labels, it sends the difference
        /// between the local and the remote points, or Point when given. It returns true when at
        /// least one card matched, even if no correction was needed.
        /// </summary>
        public bool PostPoint(ContexteMetier ctx, long no_carte, int? Point = null, string raison = null)
        {
            if (this._IsError)
                return false;
            bool matched = false;
            ctx.SQLReader(string.Format(@"SELECT n_point, tc.libelle, COALESCE((SELECT MAX(cle) FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '')
FROM membre as m
LEFT JOIN carte as c USING(no_membre)
LEFT JOIN typecarte as tc USING(no_typecarte)

WHERE c.no_carte = {0}", no_carte)
                , (SQLReaderResult data) =>
                {
                    int np_point = data.DataReader.GetInt32(0);
                    string cle = data.DataReader.GetString(2);
                    // The type label can list several remote card titles. For example, "Gold;
                    // Silver" gives the set {"gold", "silver"}, and the set removes duplicates.
                    string[] registercarte = data.DataReader.GetString(1).ToLower().Split(new char[] { ';' });
                    HashSet<string> hashcarte = new HashSet<string>();

                    foreach (string reg in registercarte)
                    {
                        if (!hashcarte.Contains(reg.Trim()))
                            hashcarte.Add(reg.Trim());
                    }


                    // An empty key means the member was never pushed, so there is no remote
                    // customer to correct and the result stays false.
                    if (cle != "")
                    {
                        foreach (card carte in this.GetClientCards(cle).cards)
                        {
                            if (hashcarte.Contains(carte.title.ToLower()))
                            {
                                // A remote card without points counts as zero, so the whole local
                                // balance is sent as the correction.
                                if (!carte.points.HasValue)
                                    carte.points = 0;
                                correction correction = new correction();
                                // Worked example: local 120 and remote 95 give a correction of
                                // +25. A given Point of -10 replaces that and sends -10 as it is.
                                correction.points = np_point - carte.points.Value;
                                if (Point.HasValue)
                                    correction.points = Point.Value;
                                correction.customer_id = cle;
                                correction.card_id = carte.card_id;
                                correction.reason = raison;
                                // Zero differences are skipped to avoid empty corrections, but the
                                // card still counts as matched below.
                                if (correction.points != 0)
                                    this.SetPoint(correction);
                                matched = true;
                            }
                        }
                    }
                });

            return matched;
        }

        /// <summary>
        /// Reads the remote points of the first remote card that matches the local card's type
        /// labels, and returns that card and the full remote customer through the ref parameters.
        /// It returns null, and sets both refs to null, when nothing matched. After a failed
        /// construction it returns 0 and leaves the refs untouched.
        /// </summary>
        public int? GetPoint(ContexteMetier ctx, long no_carte, ref card Carte, ref customer Customer)
        {
            int? point;
            if (this._IsError)
                return 0;
            point = null;
            card tempc = null;
            customer tempCustomer = null;

            ctx.SQLReader(string.Format(@"SELECT tc.libelle, COALESCE((SELECT MAX(cle) FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '')
FROM membre as m
LEFT JOIN carte as c USING(no_membre)
LEFT JOIN typecarte as tc USING(no_typecarte)

WHERE c.no_carte = {0}", no_carte)
                , (SQLReaderResult data) =>
                {
                    string[] registercarte = data.DataReader.GetString(0).ToLower().Split(new char[] { ';' });
                    HashSet<string> hashcarte = new HashSet<string>();

                    foreach (string reg in registercarte)
                    {
                        if (!hashcarte.Contains(reg.Trim()))
                            hashcarte.Add(reg.Trim());
                    }

                    string cle = data.DataReader.GetString(1);

                    if (cle != "")
                    {
                        foreach (card carte in this.GetClientCards(cle).cards)
                        {
                            // Unlike PostPoint, the remote title is also trimmed here before it is
                            // compared.
                            if (hashcarte.Contains(carte.title.ToLower().Trim()))
                            {
                                if (!carte.points.HasValue)
                                    carte.points = 0;
                                point = carte.points.Value;
                                tempc = carte;
                                tempCustomer = GetClient(cle);
                                // Stops at the first matching card, so with several matching
                                // remote cards only the first one's points and card are returned.
                                break;
                            }
                        }
                    }
                });
            // The ref parameters are assigned outside the callback, because a lambda cannot
            // capture ref parameters.
            Carte = tempc;
            Customer = tempCustomer;
            return point;
        }

        /// <summary>
        /// Returns the remote gains of a local member through its cached key. It returns an empty
        /// Gains when construction failed, when the member was never pushed, or when no row was
        /// found.
        /// </summary>
        public Gains GetGains(ContexteMetier ctx, long no_membre)
        {
            if (this._IsError)
                return new Gains();
            Gains gains = new Gains();
            ctx.SQLReader(string.Format(@"SELECT tc.libelle, COALESCE((SELECT MAX(cle) FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '')
FROM membre as m
LEFT JOIN carte as c USING(no_membre)
LEFT JOIN typecarte as tc USING(no_typecarte)

WHERE m.no_membre = {0}", no_membre)
                , (SQLReaderResult data) =>
                {
                    data.DataReader.GetString(0)?.ToLower();
                    string cle = data.DataReader.GetString(1);

                    // With several joined rows, each row with a key fetches the gains again, and
                    // the last fetch is what gets returned.
                    if (cle != "")
                    {
                        gains = this.GetGains(cle);
                    }
                });

            return gains;
        }

        /// <summary>
        /// Collects one remote key per member of the given mailing, taking the highest cached key
        /// when a member has several. Members never pushed have no cachemembre row and are not
        /// included.
        /// </summary>
        public List<string> GetListCacheMailing(ContexteMetier ctx, long NoMailing)
        {
            List<string> Mailings = new List<string>();
                ctx.SQLReader(string.Format(@"SELECT  MAX(cle) 
FROM cachemembre as cm 
LEFT JOIN mailingmembre as mm USING(no_membre)


WHERE mm.no_mailing = {0}
GROUP BY no_membre", NoMailing)
                , (SQLReaderResult data) =>
                {
                    Mailings.Add(data.DataReader.GetString(0));
                });

            return Mailings;
        }
        #endregion

        /// <summary>
        /// Empty; the static fields are set by their initializers.
        /// </summary>
        static FidelisaApi()
        {

        }
    }
}
