/*
 * Wraps calls to a token-protected HTTP API through static shared state: credentials, base URL and
 * a cached token. Authenticate posts the username and password as JSON to the login endpoint and
 * stores the response body as the token. GetProtectedResource and PostProtectedResource call it
 * first, then SendRequest attaches the token in an X-API-KEY header. On a 401 they drop the token,
 * log in again and retry once before throwing on any non-success status. Every call blocks on the
 * async HTTP operations.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace PellaTia.Classes
{
    public static class NetCore
    {
      public static string _TokenUsername;

public static string _TokenPassword;
public static string Username;
    public static string Password;
    
    public static string OpenAiKey;
         public static    string BaseURL ;
         
         /// <summary>
         /// Raw login response body; null or empty forces a fresh login.
         /// </summary>
         public static string token;
        public static void Authenticate(System.Net.Http.HttpClient client)
        {
           
            // The cached token is reused only if it was obtained with the current Username and
            // Password, so changing either triggers a new login.
            if (!string.IsNullOrEmpty(token)&&_TokenUsername==Username&&_TokenPassword==Password)
            {
                return; // Token already available
            }

            // Null credentials are sent as empty strings, not JSON nulls.
            var payload = JsonConvert.SerializeObject(new { username = Username ?? "", password = Password ?? "" });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");

            var response = client.PostAsync(CombineUrl(BaseURL, "api/AAuth/login"), content).GetAwaiter().GetResult();
            try
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new System.Net.Http.HttpRequestException($"Authentication failed with status code: {response.StatusCode}, reason: {response.ReasonPhrase}");
                }
                
                token = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                _TokenUsername = Username;
                _TokenPassword = Password;
            }
            finally
            {
                 // Disposed whether the status check throws or the token is read.
                 response?.Dispose();
            }
        }



        
        
            public static System.Net.Http.HttpResponseMessage SendRequest(System.Net.Http.HttpClient client, System.Net.Http.HttpMethod method, string endpoint, string content = null)
            {
            string uri=BaseURL+endpoint;
    // Construct the URI for the protected resource
    
    var request = new System.Net.Http.HttpRequestMessage(method, uri);
    
    
    if (content != null)
        {
         
            // The string is serialized again, so the body is a quoted JSON string literal, e.g.
            // abc is sent as "abc".
            var strContent=JsonConvert.SerializeObject(content);
            request.Content = new StringContent(strContent, Encoding.UTF8, "application/json");
        }
    // Include the token in the X-API-KEY header
    request.Headers.Remove("X-API-KEY");
    request.Headers.Add("X-API-KEY", token);

    // Make the request to the protected API endpoint
    return client.Send(request);
            }

        public static string GetProtectedResource(System.Net.Http.HttpClient client, string endpoint)
        {
            
            
           
            // First, authenticate to obtain a token
            Authenticate(client);
            var response = SendRequest(client, System.Net.Http.HttpMethod.Get, endpoint);
               // Retries only once; a second 401 reaches EnsureSuccessStatusCode and throws.
               if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
{
    // Token might have expired, renew and retry
    token = null;
    Authenticate(client);
    response = SendRequest(client, System.Net.Http.HttpMethod.Get, endpoint);
}
// Ensure successful status code, or handle errors
response.EnsureSuccessStatusCode();
return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();


            
        }
        
        public static string CombineUrl(string baseUrl, string endpoint)
        {
            baseUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
            endpoint = endpoint?.TrimStart('/') ?? throw new ArgumentNullException(nameof(endpoint));

            return $"{baseUrl}/{endpoint}";
        }

        public static string PostProtectedResource(System.Net.Http.HttpClient client, string endpoint, string content)
        {
            // First, authenticate to obtain a token
            Authenticate(client);
            var response = SendRequest(client, System.Net.Http.HttpMethod.Post, endpoint, content);


             if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
{
    // Token might have expired, renew and retry
    token = null;
    Authenticate(client);
    response = SendRequest(client, System.Net.Http.HttpMethod.Post, endpoint, content);
}
// Ensure successful status code, or handle errors
response.EnsureSuccessStatusCode();
return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();


        }
        }
}
