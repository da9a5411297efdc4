/*
 * Wraps the item-catalog REST API over one HttpClient per instance. Each call sets a Bearer header
 * from App.JWT, sends the request, waits on it synchronously and maps the JSON reply into the
 * model types with Newtonsoft. LoginManager runs GetToken and GetCurrentUser first and stores the
 * token, user and credentials in App, and later calls read them back. Methods with a recall flag
 * use the stored credentials to fetch a fresh token once on 401 and then repeat themselves. Most
 * methods turn any failure into a plain Exception with a generic message, so callers cannot tell
 * the cause by its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AlveNex.Exceptions;
using AlveNex.Models;
using Newtonsoft.Json;
using Plugin.DeviceInfo;

namespace AlveNex.Services
{
    public class QuavizaWebApi
    {
        #region Static
        /// <summary>
        /// Read once when the type is first used; when QUAVIZA_API_HOST is unset, every instance
        /// targets the default host, and the relative paths below are resolved against it.
        /// </summary>
        private static string apiHost = Environment.GetEnvironmentVariable("QUAVIZA_API_HOST") ?? @"https://adminapi.itemcatalog.example";
        #endregion

        #region Ctor
        /// <summary>
        /// Owned by this instance; its default headers go with every request it sends, so each
        /// method sets Authorization again before its call.
        /// </summary>
        private HttpClient _client;
        public QuavizaWebApi()
        {
            // The handler unpacks gzip replies, and the Accept-Encoding header asks the server for
            // them; GetToken clears all default headers, which also removes that Accept-Encoding
            // entry for later calls on this instance.
            _client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip });
            _client.BaseAddress = new Uri(apiHost);

            _client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
        }
        #endregion

        /// <summary>
        /// Posts the credentials plus this device's id and returns the bare token. A 403 becomes
        /// InvalidDeviceException and a 401 becomes InvalidLoginException, and the bare rethrow
        /// passes them on unchanged so LoginManager can tell them apart.
        /// </summary>
        internal async Task<string> GetToken(string username, string password)
        {
            try
            {
                // Clearing drops any old Bearer header, so the login request goes out without one;
                // the caller stores the result in App.JWT, and later calls set the header again.
                _client.DefaultRequestHeaders.Clear();

                var body = new
                {
                    Username = username,
                    Password = password,
                    UniqueDeviceId = CrossDeviceInfo.Current.Id
                };
                // Blocks until the response arrives; only the body read below is really awaited.
                var response = _client.PostAsync($"v1/account/login", new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    // The token arrives as a JSON string literal, so every double quote is
                    // stripped: a body of "abc.def" yields abc.def.
                    return (await response.Content.ReadAsStringAsync()).Replace("\"", "");
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new InvalidDeviceException();
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new InvalidLoginException();
                }
                else
                {
                    throw new Exception("Login mislykkes");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Needs App.JWT from GetToken and has no recall retry; any failure, including a
        /// non-success status, surfaces only as the generic exception from the catch.
        /// </summary>
        internal async Task<User> GetCurrentUser()
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.GetAsync($"v1/account/confirm").ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<User>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                else
                {
                    throw new Exception("Hent bruger mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// recall limits the token refresh to one try. A first 401 fetches a new token and calls
        /// again with recall set to true, and a second 401 falls to the else branch and throws.
        /// Exceptions from GetToken during the refresh are caught here too and replaced by the
        /// generic one.
        /// </summary>
        internal async Task<List<ItemLocation>> GetItemLocations(bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.GetAsync($"v1/itemlocations").ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<ItemLocation>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    // GetToken cleared every default header, so the repeat call is what sets
                    // Authorization again from the new App.JWT.
                    App.JWT = await GetToken(App.Username, App.Password);
                    return await GetItemLocations(true);
                }
                else
                {
                    throw new Exception("Hent vare placeringer mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Posts a counting for the current user, taking UserId from App.User, which must be set,
        /// or the null access ends in the generic exception; a null locationId is sent as JSON
        /// null. Unlike the readers, it returns false instead of throwing on a non-success status,
        /// including a second 401.
        /// </summary>
        internal async Task<bool> CreateItemCounting(int? locationId, string barcode, decimal quantity, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var body = new
                {
                    LocationId = locationId,
                    Barcode = barcode,
                    Quantity = quantity,
                    UserId = App.User.Id,
                };
                var response = _client.PostAsync($"v1/itemcountings", new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);
                    return await CreateItemCounting(locationId, barcode, quantity, true);
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Has no try block and no 401 retry, so transport errors pass through with their own type,
        /// and a non-success status throws a plain Exception; on success it returns the item as the
        /// server sends it back.
        /// </summary>
        internal async Task<Item> CreateItem(string sku, string name, string description, decimal? price, int? stockQuantity)
        {
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

            // Fields not set here, such as Id, EAN and ChangeStockQuantity, are still serialized
            // as 0 or null, because Newtonsoft includes null values by default.
            var body = new Item
            {
                Sku = sku,
                Name = name,
                Description = description,
                Price = price,
                StockQuantity = stockQuantity
            };
            var response = _client.PostAsync($"v1/items", new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<Item>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult());
            }
            else
            {
                throw new Exception("Create item failed");
            }
        }

        /// <summary>
        /// The id travels only in the URL, and the body's Id stays 0. The stock value goes to
        /// ChangeStockQuantity, while StockQuantity stays null. The method returns true or throws,
        /// never false, and has no 401 retry.
        /// </summary>
        internal async Task<bool> UpdateItem(int id, string sku, string name, string description, decimal? price, int? stockQuantityChange)
        {
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);
            var body = new Item
            {
                Sku = sku,
                Name = name,
                Description = description,
                Price = price,
                ChangeStockQuantity = stockQuantityChange,
            };

            var response = _client.PutAsync($"v1/items/{id}", new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                throw new Exception("Update item failed");
            }
        }

        /// <summary>
        /// sku is percent-escaped before it joins the query, so AB 1/2 is sent as AB%201%2F2; a
        /// null sku makes EscapeDataString throw, and the catch turns that into the generic
        /// exception.
        /// </summary>
        internal async Task<List<ItemCounting>> GetItemCountings(string sku, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.GetAsync($"v1/itemcountings?sku=" + Uri.EscapeDataString(sku)).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<ItemCounting>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await GetItemCountings(sku, true);
                }
                else
                {
                    throw new Exception("Hent vareoptællinger mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Sends the text as Barcode and, because the reply is a list, keeps only its first entry;
        /// an empty list yields null rather than an error.
        /// </summary>
        internal async Task<Item> ItemSearch(string itemSearchText, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var body = new ItemSearch
                {
                    Barcode = itemSearchText,
                };
                var response = _client.PostAsync($"v1/items/search", new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<Item>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).FirstOrDefault();
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await ItemSearch(itemSearchText, true);
                }
                else
                {
                    throw new Exception("Hent varer mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Uploads the bytes as one multipart field named image, labelled image/jpeg, with a new
        /// GUID plus .jpg as the file name. It has no try block and no 401 retry, and it reports
        /// the outcome only as true or false from the status code.
        /// </summary>
        internal async Task<bool> AddItemImage(int itemId, byte[] ImageData)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            ByteArrayContent baContent = new ByteArrayContent(ImageData);
            baContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/jpeg");
            form.Add(baContent, "image", Guid.NewGuid().ToString() + ".jpg");

            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

            var response = _client.PostAsync($"v1/items/{itemId}/Images", form).ConfigureAwait(false).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Same refresh-once pattern as GetItemLocations, applied to the image list of one item.
        /// </summary>
        internal async Task<List<ItemImage>> GetItemImages(int itemId, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.GetAsync($"v1/items/{itemId}/images").ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<ItemImage>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await GetItemImages(itemId, true);
                }
                else
                {
                    throw new Exception("Hent vare billeder mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Links a category to an item by posting an ItemCategory whose only set field is Id; the
        /// other ints go out as 0 and Children as null.
        /// </summary>
        internal async Task<bool> AddItemCategory(int itemId, int categoryId, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var body = new ItemCategory
                {
                    Id = categoryId,
                };
                var response = _client.PostAsync($"v1/items/{itemId}/categories", new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await AddItemCategory(itemId, categoryId, true);
                }
                else
                {
                    throw new Exception("Tilføj varekategori mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Uses DELETE with both ids in the path, so no body is sent; success returns true, while a
        /// second 401 or any other failure ends in the generic exception.
        /// </summary>
        internal async Task<bool> RemoveItemCategory(int itemId, int categoryId, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.DeleteAsync($"v1/items/{itemId}/categories/{categoryId}").ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await RemoveItemCategory(itemId, categoryId, true);
                }
                else
                {
                    throw new Exception("Fjern varekategori mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Returns the categories linked to one item, with the same single token refresh on 401.
        /// </summary>
        internal async Task<List<ItemCategory>> GetItemCategories(int itemId, bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.GetAsync($"v1/items/{itemId}/categories").ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<ItemCategory>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await GetItemCategories(itemId, true);
                }
                else
                {
                    throw new Exception("Hent varekategorier mislykkes");
                }
            }
            catch
            {
                throw new Exception("Der opstod en fejl");
            }
        }

        /// <summary>
        /// Reads the whole category tree as one root ItemCategory, with nested levels coming
        /// through its Children lists.
        /// </summary>
        internal async Task<ItemCategory> GetResellerItemCategoryTree(bool recall = false)
        {
            try
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.JWT);

                var response = _client.GetAsync($"v1/itemcategories/tree").ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<ItemCategory>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && recall == false)
                {
                    App.JWT = await GetToken(App.Username, App.Password);

                    return await GetResellerItemCategoryTree(true);
                }
                else
                {
                    throw new Exception("Hent varekategorier mislykkes");
                }
            }
            catch (Exception)
            {
                throw new Exception("Der opstod en fejl");
            }
        }
    }
}
