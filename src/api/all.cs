/*
 * Turns order records from the certificate API into display state and wraps every API call the
 * client makes. State maps an order's state string to a localized label and two brushes from the
 * application resources, then lets expiry, a pending reissue and rejection override the indicator,
 * in that order. ApiHelper's public methods build a path and pass it through getJsonAsync,
 * putJsonJsonAsync or postJsonJsonAsync, which all reach requestAsync. requestAsync prefixes the
 * base URL, sends through one shared HttpClient and turns any failure into a logged null. A
 * single-slot semaphore shared by requests and key changes lets only one of them run at a time,
 * and Json converts between the data-contract classes and JSON text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Text;

using Microsoft.Win32;
using System.Windows.Media;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Timers;
namespace lanvozo.api
{    public class State
    {
        /// <summary>
        /// State strings as the server sends them; the constructor compares order.state against
        /// these with exact, case-sensitive string equality.
        /// </summary>
        public const string Pending         = "pending";
        public const string Accepted        = "accepted";
        public const string AwaitingPayment = "awaiting_payment";
        public const string PaymentReminder1= "payment_reminder_1";
        public const string PaymentReminder2= "payment_reminder_2";
        public const string Paid            = "paid";
        public const string Requested       = "requested";
        public const string Published       = "published";
        public const string Expired         = "expired";
        public const string Deleted         = "deleted";


        /// <summary>
        /// Raw state string copied from the order; it is kept as is even when it matches none of
        /// the constants.
        /// </summary>
        public string value { get; set; }
        /// <summary>
        /// Label shown to the user; for rejected orders it is the base state label with the
        /// rejection suffix appended.
        /// </summary>
        public String localizedString { get; private set; }
        /// <summary>
        /// Colour of the status marker; several checks after the main branch chain may replace it,
        /// and the last one that applies wins.
        /// </summary>
        public SolidColorBrush indicatorBrush { get; private set; }
        public SolidColorBrush textBrush { get; private set; }

        /// <summary>
        /// Reads brushes from Application.Current.Resources by key and casts them, so it needs a
        /// running WPF Application whose resources hold these brush keys.
        /// </summary>
        public State(Json.Order order)
        {
            value = order.state;

            // The branch chain only sets the base label and brushes; the expiry, reissue and
            // rejection checks below may then overwrite them.
            if(value == Pending)
            {
                localizedString = Properties.ResourceStrings.state_pending;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateUnpaidBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateBrush"];
            }
            else if(value == Accepted)
            {
                localizedString = Properties.ResourceStrings.state_accepted;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateUnpaidBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateBrush"];
            }
            else if(value == AwaitingPayment)
            {
                localizedString = Properties.ResourceStrings.state_awaiting_payment;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateUnpaidBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextOtherBrush"];
            }
            else if(value == PaymentReminder1)
            {
                localizedString = Properties.ResourceStrings.state_payment_reminder_1;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateUnpaidBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextExpiredBrush"];
            }
            else if(value == PaymentReminder2)
            {
                localizedString = Properties.ResourceStrings.state_payment_reminder_2;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateUnpaidBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextExpiredBrush"];
            }
            else if(value == Paid)
            {
                localizedString = Properties.ResourceStrings.state_paid;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StatePaidBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextOtherBrush"];
            }
            else if(value == Requested)
            {
                localizedString = Properties.ResourceStrings.state_requested;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateRequestedBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextOtherBrush"];
            }
            else if(value == Published)
            {
                localizedString = Properties.ResourceStrings.state_published;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StatePublishedBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextOtherBrush"];
            }
            else if(value == Expired)
            {
                localizedString = Properties.ResourceStrings.state_expired;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateExpiredBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextExpiredBrush"];
            }
            else if(value == Deleted)
            {
                // Deleted orders use the neutral StateBrush as indicator and are also excluded
                // from the expiry check below.
                localizedString = Properties.ResourceStrings.state_deleted;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextExpiredBrush"];
            }
            else
            {
                // Any state not listed, including a null state, gets the unknown label with the
                // neutral brush for both indicator and text.
                localizedString = Properties.ResourceStrings.state_unknown;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateBrush"];
            }

            // Mark state as expiring when the order is not deleted, expiry date is known and it lies between 7 days ago and 30 days ahead
            if(value != Deleted && order.expired != null)
            {
                // DateTime.Parse uses the current culture and throws when expired is not a
                // parsable date, so a malformed date fails the whole constructor; the difference
                // is taken against local time.
                TimeSpan remainingTime = DateTime.Parse(order.expired) - DateTime.Now;

                // TimeSpan.Days truncates toward zero: expiry 29.9 days ahead gives 29 and is
                // flagged, 30.2 days ahead gives 30 and is not; 6.5 days ago gives -6 and is
                // flagged, 7.2 days ago gives -7 and is not.
                if(remainingTime.Days > -7 && remainingTime.Days < 30)
                {
                    indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateExpiringBrush"];
                }
            }

            // Runs after the expiry check, so a pending reissue replaces the expiring indicator;
            // comparing with true treats a null reissue_pending as false.
            if(order.reissue_pending == true)
            {
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateReissuingBrush"];
            }

            // Mark state as rejected
            if(order.is_rejected == true)
            {
                // Appended rather than assigned, so the label reads as the base state followed by
                // the rejection suffix; as the last step it overrides any expiring or reissue
                // indicator and the text colour.
                localizedString += Properties.ResourceStrings.state_rejected_appendix;
                indicatorBrush  = (SolidColorBrush)Application.Current.Resources["StateBrush"];
                textBrush = (SolidColorBrush)Application.Current.Resources["StateTextExpiredBrush"];
            }
        }
    }

    /// <summary>
    /// Static gateway to the REST API: every call shares one HttpClient, one base URL chosen at
    /// type initialisation and one semaphore, and request failures reach callers as null or false
    /// rather than as exceptions.
    /// </summary>
    public class ApiHelper
    {
        public const string DEBUG_API_KEY = null;


        /// <summary>
        /// Set once in the static constructor from RegHelper.getApiUrl(), or else from
        /// RegHelper.getDebug(); being static readonly, it cannot change for the rest of the process.
        /// </summary>
        private static readonly string _apiUrl = null;
        private const string API_URL = "https://www.certstore.example/api";
        private const string API_URL_DEBUG = "https://www.certstore-qa.example/api";

        /// <summary>
        /// Header that carries the API key on every request; setApiKeyAsync replaces its value on
        /// the shared client.
        /// </summary>
        private const string API_AUTH = "X-Auth-Token";
        private const string API_PRODUCTS = "/product/app-list";
        private const string API_ORDERS = "/order/list";
        /// <summary>
        /// The order id is appended directly, e.g. order 42 gives /order/order_id/42;
        /// API_ORDER_UPDATE holds the same path, used for the CSR PUT.
        /// </summary>
        private const string API_ORDER_DETAIL = "/order/order_id/";
        /// <summary>
        /// The download, reissue, cancel and resend paths are format strings whose {0} receives the
        /// order id through String.Format.
        /// </summary>
        private const string API_CERT_DOWNLOAD_LEAF = "/certificate/order_id/{0}/format/pem_server";
        private const string API_CERT_DOWNLOAD_INTERMEDIATE = "/certificate/order_id/{0}/format/pem_intermediate";
        private const string API_ORDER_UPDATE = "/order/order_id/";
        private const string API_REISSUE = "/certificate/order_id/{0}/reissue";
        private const string API_REISSUE_CANCEL = "/certificate/order_id/{0}/cancel-reissue";
        private const string API_APP_INFO = "/app-info";
        private const string API_DCV_RESEND = "/certificate/order_id/{0}/resend";
        private static readonly HttpClient _httpClient;
        /// <summary>
        /// Count 1, so at most one request or header change runs at once; every WaitAsync below is
        /// paired with a Release in a finally block.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore;

        // Construct HTTPClient and set API key so everything is prepared for API requests.
        static ApiHelper()
        {
            _httpClient = new HttpClient();
            // Created before setApiKeyAsync is called on the next line, because that method waits
            // on it.
            _semaphore = new SemaphoreSlim(1, 1);

            // The key returned by RegHelper.getApiKey becomes the auth header on the shared
            // client.
            setApiKeyAsync(RegHelper.getApiKey());

            // All command paths are appended to this base as plain strings, so each constant
            // starts with a slash.
            // The api_url setting points the program at another server.
            _apiUrl = RegHelper.getApiUrl() ?? (RegHelper.getDebug() ? API_URL_DEBUG : API_URL);
        }

        /// <summary>
        /// Sets API key used for API communication.
        /// </summary>
        /// <param name="apiKey">User's API key for the service.</param>
        public static async Task setApiKeyAsync(string apiKey)
        {
            // Using the same semaphore as requestAsync keeps the header from changing while a
            // request is being sent.
            await _semaphore.WaitAsync();

            try
            {
                // Remove comes first because Add on the default headers appends another value
                // instead of replacing; removing an absent header just returns false, so the first
                // call also works.
                _httpClient.DefaultRequestHeaders.Remove(API_AUTH);
                _httpClient.DefaultRequestHeaders.Add(API_AUTH, apiKey);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        // Returns body of the response or null on error.
        // Does not throw exceptions; handles them by writing to log and returning null.
        private static async Task<string> requestAsync(HttpMethod method, string command, HttpContent content = null)
        {
            // Held for the whole exchange, including reading the body, so requests run strictly
            // one after another and a slow response delays every other call and key change.
            await _semaphore.WaitAsync();

            try
            {
                // A malformed combined address makes the Uri constructor throw, which the catch
                // below logs like any other failure.
                Uri requestUri = new Uri(_apiUrl + command);

                using(var msg = new HttpRequestMessage(method, requestUri))
                {

                    if(content != null)
                    {
                        // The request message owns the content and disposes it with the message at
                        // the end of the using block.
                        msg.Content = content;
                    }

                    using(var resp = await _httpClient.SendAsync(msg))
                    {
                        // Any status outside 200–299 is turned into an exception, so transport
                        // errors and HTTP errors both leave through the same catch block.
                        if(resp.IsSuccessStatusCode)
                        {
                            return await resp.Content.ReadAsStringAsync();
                        }

                        var exception = new HttpRequestException("Http request failed: " + method + " " + command);

                        // Additional content
                        if(resp.Content != null)
                        {
                            // The raw error body travels to the catch block in the exception's
                            // Data dictionary under the key content.
                            exception.Data.Add("content", await resp.Content.ReadAsStringAsync());
                        }

                        throw exception;
                    }
                }
            }
            catch(Exception ex)
            {
                // Reached for network failures, invalid addresses and non-success statuses alike;
                // non-success statuses are the ones that carry a content entry.
                string errorMessage = ex.Message;

                // Try to deserialize error
                if(ex.Data.Contains("content"))
                {
                    try
                    {
                        // Appends the first message of the server's error array to the log text; a
                        // body that isn't JSON, or has a null or empty error array, throws here
                        // and is swallowed, leaving the plain message.
                        Json.Error errorJson = Json.deserializeObject<Json.Error>((string)ex.Data["content"]);
                        errorMessage += " - " + errorJson.error[0];
                    }
                    catch
                    {
                        // Just ignore deserialization errors.
                    }
                }

                // Logged through LogHelper.e; callers then see every failure as a null result and
                // never learn the status code.
                LogHelper.e(errorMessage);
                return null;
            }
            finally
            {
                // Runs on success, on failure and after a value is returned, so the semaphore is
                // free again for the next caller.
                _semaphore.Release();
            }
        }

        // Returns deserialized JSON object. Null on error.
        private static async Task<T> getJsonAsync<T>(string command) where T : Json.JsonObject
        {
            // A null body means the request failed and was already logged, so it is passed on as a
            // null object.
            string body = await requestAsync(HttpMethod.Get, command);

            if(body == null)
            {
                return null;
            }

            // Deserialization is not wrapped in a try block, so a success response whose body
            // doesn't match T throws to the caller.
            return Json.deserializeObject<T>(body);
        }

        // Sends JSON object to server and returns deserialized JSON object. Null on error.
        private static async Task<U> putJsonJsonAsync<T, U>(string command, T jsonPayload = null) where T : Json.JsonObject where U : Json.JsonObject
        {
            // With no payload the PUT goes out without a body; resendDCVAsync and
            // sendReissueCancelAsync call it that way.
            HttpContent content = null;

            if(jsonPayload != null)
            {
                // Serialized with the data contract of T and sent as UTF-8 with the
                // application/json content type.
                content = new StringContent(Json.serializeObject(jsonPayload), Encoding.UTF8, "application/json");
            }

            string body = await requestAsync(HttpMethod.Put, command, content);

            if(body == null)
            {
                return null;
            }

            return Json.deserializeObject<U>(body);
        }

        // Sends JSON object to server and returns deserialized JSON object. Null on error.
        private static async Task<U> postJsonJsonAsync<T, U>(string command, T jsonPayload) where T : Json.JsonObject where U : Json.JsonObject
        {
            // Unlike the PUT helper, a POST always carries a serialized body.
            HttpContent content = new StringContent(Json.serializeObject(jsonPayload), Encoding.UTF8, "application/json");

            string body = await requestAsync(HttpMethod.Post, command, content);

            if(body == null)
            {
                return null;
            }

            return Json.deserializeObject<U>(body);
        }

        /// <summary>
        /// Loads all product definitions.
        /// </summary>
        /// <returns>ProductDefinitions object. Null on error.</returns>
        public static async Task<ProductDefinitions> getProductDefinitionsAsync()
        {
            Json.ProductList productList = await getJsonAsync<Json.ProductList>(API_PRODUCTS);

            if(productList == null)
            {
                return null;
            }

            // The products are indexed by product code in the ProductDefinitions constructor.
            return new ProductDefinitions(productList);
        }

        /// <summary>
        /// Gets (asynchronously) orders of the current user.
        /// </summary>
        /// <returns>Array of orders or null on error.</returns>
        public static async Task<Json.Order[]> getOrdersAsync()
        {
            Json.OrderList jsonOrders = await getJsonAsync<Json.OrderList>(API_ORDERS);

            // Null on failure; when the body lacks an orders member, the serializer leaves the
            // array null, so a successful call can also return null.
            return (jsonOrders == null) ? null : jsonOrders.orders;
        }

        /// <summary>
        /// Gets (asynchronously) details about an order.
        /// </summary>
        /// <param name="orderId">ID of the order.</param>
        /// <returns>JSON object containing order's data or null on error.</returns>
        public static async Task<Json.OrderDetail> getOrderDetailAsync(int orderId)
        {
            Json.OrderDetail orderDetail = await getJsonAsync<Json.OrderDetail>(API_ORDER_DETAIL + orderId);

            if(orderDetail == null)
            {
                return null;
            }

            // Overwrites order_id with the requested id, so the detail carries the id it was asked
            // for, whatever the body held in that field.
            orderDetail.order_id = orderId;

            return orderDetail;
        }

        /// <summary>
        /// Downloads server certificate.
        /// </summary>
        /// <param name="orderId">ID of the order.</param>
        /// <param name="onlyLeaf">True when downloading only leaf certificate.</param>
        /// <returns>Downloaded file or null on error.</returns>
        public static async Task<string> downloadCertificateAsync(int orderId, bool onlyLeaf = true)
        {
            // Returns the response text unchanged; onlyLeaf true selects the leaf path, false the
            // intermediate path, and the order id fills {0}.
            return await requestAsync(HttpMethod.Get, String.Format(onlyLeaf ? API_CERT_DOWNLOAD_LEAF : API_CERT_DOWNLOAD_INTERMEDIATE, orderId));
        }

        /// <summary>
        /// Sends CSR to the API.
        /// </summary>
        /// <param name="orderId">ID of the order for which the CSR is generated.</param>
        /// <param name="csr">The CSR itself. Must be newline-encoded PKCS#10 custom request or can be null when not required.</param>
        public static async Task<bool> sendCSRAsync(int orderId, string csr)
        {
            Json.CSRInfo csrInfo = new Json.CSRInfo();
            csrInfo.csr = csr;

            // PUT to the order path with a body holding the csr member, which is written as JSON
            // null when csr is null; true only when the request succeeded and the response
            // deserialized as Empty.
            return (await putJsonJsonAsync<Json.CSRInfo, Json.Empty>(API_ORDER_UPDATE + orderId, csrInfo)) == null ? false : true;
        }

        /// <summary>
        /// Asks to resend DCV email or change authozation method.
        /// </summary>
        /// <param name="orderId">ID of the order.</param>
        /// <returns>False on error.</returns>
        public static async Task<bool> resendDCVAsync(int orderId)
        {
            // PUT with no body; success means a non-null Empty came back from the response.
            return (await putJsonJsonAsync<Json.Empty, Json.Empty>(String.Format(API_DCV_RESEND, orderId))) == null ? false : true;
        }

        /// <summary>
        /// Sends reissue request.
        /// </summary>
        /// <param name="orderId">ID of the order for which the CSR is generated.</param>
        /// <param name="csr">The CSR itself. Must be newline-encoded PKCS#10 custom request or null when not required.</param>
        public static async Task<bool> sendReissueAsync(int orderId, string csr)
        {
            var csrInfo = new Json.CSRInfo();
            csrInfo.csr = csr;

            // A reissue is a POST with the CSR body to the reissue path, whereas sendCSRAsync uses
            // a PUT to the order path.
            return (await postJsonJsonAsync<Json.CSRInfo, Json.Empty>(String.Format(API_REISSUE, orderId), csrInfo)) == null ? false : true;
        }

        /// <summary>
        /// Sends reissue cancel request. Cancelling is possible when reissued certificate is in a state requested or published.
        /// </summary>
        /// <param name="orderId">ID of the order for which the reissue should be cancelled.</param>
        public static async Task<bool> sendReissueCancelAsync(int orderId)
        {
            // PUT with no body; returns false when the request failed and was logged.
            return (await putJsonJsonAsync<Json.Empty, Json.Empty>(String.Format(API_REISSUE_CANCEL, orderId))) == null ? false : true;
        }

        /// <summary>
        /// Returns the server's version and url strings as sent, or null when the request failed.
        /// </summary>
        public static async Task<Json.AppInfo> getAppInfo()
        {
            return await getJsonAsync<Json.AppInfo>(API_APP_INFO);
        }

        /// <summary>
        /// Lookup table built once from a product list, answering product code queries for order
        /// display.
        /// </summary>
        public class ProductDefinitions
        {
            private Dictionary<string, Json.Product> _products;

            public ProductDefinitions(Json.ProductList productList)
            {
                // ToDictionary throws when two products share a code or a code is null, and when
                // products is null; such exceptions leave getProductDefinitionsAsync uncaught.
                _products = productList.products.ToDictionary(product => product.product_code, product => product);
            }

            /// <summary>
            /// An unknown code (KeyNotFoundException) or a null code (ArgumentNullException) ends
            /// in the catch and returns null, so callers must handle a missing product.
            /// </summary>
            public ProductInfo decodeProduct(string productCode)
            {
                try
                {
                    var productInfo = _products[productCode];
                    // Per the constructor's parameter order, the product's type field is stored in
                    // issuer and its title in type.
                    return new ProductInfo(productInfo.type, productInfo.title);
                }
                catch(Exception)
                {
                    return null;
                }
            }

            public class ProductInfo
            {
                public string issuer;
                public string type;

                public ProductInfo(string issuer, string type)
                {
                    this.issuer = issuer;
                    this.type = type;
                }
            }
        }
    }

    public class Json
    {
        /// <summary>
        /// The serializer writes UTF-8 into the stream; rewinding to position 0 is required, or
        /// ReadToEnd would start at the end and return an empty string.
        /// </summary>
        public static string serializeObject<T>(T obj) where T : JsonObject
        {
            var stream = new MemoryStream();
            var jsonSerializer = new DataContractJsonSerializer(typeof(T));
            jsonSerializer.WriteObject(stream, obj);
            stream.Position = 0;
            return new StreamReader(stream).ReadToEnd();
        }

        public static T deserializeObject<T>(string json) where T : JsonObject
        {
            var jsonSerializer = new DataContractJsonSerializer(typeof(T));
            // The text is encoded to UTF-8 because the serializer reads bytes; malformed JSON or a
            // mismatched shape throws to the caller.
            return (T)jsonSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// Empty base type used as the generic constraint for every class that is sent or received
        /// as JSON.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class JsonObject
        {
        };

        /// <summary>
        /// Shape of a failure body; requestAsync reads element 0 of error and ignores the rest.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class Error : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public string[] error { get; set; }
        };

        /// <summary>
        /// Entry of the product list; product_code is the key in ProductDefinitions, while
        /// csr_required and max_years arrive as strings, not bool or int.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class Product : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public string product_type { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string product_code { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string title { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string type { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string csr_required { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string max_years { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int min_san_values { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int max_san_values { get; set; }
        };

        [System.Runtime.Serialization.DataContract]
        public class ProductList : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public Product[] products { get; set; }
        }

        /// <summary>
        /// One row of the order list; dates stay as strings, and State parses expired with
        /// DateTime.Parse.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class Order : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public int order_id { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string product_type { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string product_code { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string domain { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string[] dns_names { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int sans_order_count { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int years { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string inserted { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string published { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string expired{ get; set; }
            [System.Runtime.Serialization.DataMember]
            public string state { get; set; }
            /// <summary>
            /// Nullable so a missing or null value deserializes without error; State compares it
            /// with true, so null behaves like false. is_rejected below works the same way.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            public bool? reissue_pending { get; set; }
            [System.Runtime.Serialization.DataMember]
            public bool has_parent { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int? parent_id { get; set; }
            [System.Runtime.Serialization.DataMember]
            public bool has_child { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int? child_id { get; set; }
            [System.Runtime.Serialization.DataMember]
            public bool? is_rejected { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string certificate_valid_from { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string certificate_valid_till { get; set; }
            /// <summary>
            /// Private nullable member bound to the is_readonly key; the public property maps an
            /// absent or null value to false, so callers always get a plain bool.
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "is_readonly")]
            private bool? is_readonly_nullable { get; set; }
            public bool is_readonly
            {
                get
                {
                    return is_readonly_nullable.GetValueOrDefault();
                }
            }
        }

        [System.Runtime.Serialization.DataContract]
        public class OrderList : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public Order[] orders { get; set; }
        }

        /// <summary>
        /// Adds CSR, contact and validation data to Order, so a detail can be used wherever an
        /// Order is expected; getOrderDetailAsync sets its order_id after loading.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class OrderDetail : Order
        {
            [System.Runtime.Serialization.DataMember]
            public string csr { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string certificate_serial_number { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string owner_name { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string owner_street { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string owner_city { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string owner_zip { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string owner_country { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string owner_tel { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string auth_title { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string auth_firstname { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string auth_lastname { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string auth_tel { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string auth_email { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string tech_title { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string tech_firstname { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string tech_lastname { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string tech_tel { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string tech_email { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string dv_auth_method { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string dv_auth_content { get; set; }
            /// <summary>
            /// Bound to days_remaining; an absent or null value reads as 0 through the public
            /// property, which a real value of zero also gives.
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name="days_remaining")]
            private int? days_remaining_nullable { get; set; }
            public int days_remaining
            {
                get
                {
                    return days_remaining_nullable.GetValueOrDefault();
                }
            }
            [System.Runtime.Serialization.DataMember]
            public bool? auto_reissue { get; set; }

        }

        /// <summary>
        /// Body for both the CSR PUT and the reissue POST; a null csr is sent as JSON null.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class CSRInfo : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public string csr { get; set; }
        }

        /// <summary>
        /// Has no members, and the serializer skips unknown members by default, so any JSON object
        /// response deserializes into it; a non-null result marks success.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class Empty : JsonObject
        {
        }


        /// <summary>
        /// Response of the app-info request; version and url are kept as strings without parsing.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class AppInfo : JsonObject
        {
            [System.Runtime.Serialization.DataMember]
            public string version { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string url { get; set; }
        }
    }
}
