/*
 * Sends JSON POST requests to account-service operations and returns an AccountResponse for each
 * outcome, and turns error codes into Ukrainian user messages. AccountApi owns one HttpClient,
 * with redirects off, a 16-second timeout and a 64 KB response cap, and releases it in Dispose.
 * Post serializes the payload and adds a bearer header when one is given. It folds caught
 * transport and parsing exceptions, 404 and 502 responses, and replies it rejects into the
 * "unavailable" error, which Message shows with its default text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Property names match the JSON keys exactly; keys missing from a reply leave defaults such as
/// false, null or 0.
/// </summary>
sealed class AccountResponse
{
    public bool ok { get; set; }
    public string error { get; set; }
    public string token { get; set; }
    public string ticket { get; set; }
    public string requestId { get; set; }
    public int expiresIn { get; set; }
    public AccountDetails account { get; set; }
}

sealed class AccountDetails
{
    public string id { get; set; }
    public string email { get; set; }
}

sealed class AccountApi : IDisposable
{
    private readonly HttpClient http;

    public AccountApi()
    {
        // A 3xx reply is not followed, so it is judged like any other non-success status.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(16),
            MaxResponseContentBufferSize = 64 * 1024
        };
    }

    internal async Task<AccountResponse> Post(string operation, object data, string bearer, System.Threading.CancellationToken cancel)
    {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 12 };
        using (var request = new HttpRequestMessage(HttpMethod.Post, LauncherConfig.Api(operation)))
        {
            request.Content = new StringContent(serializer.Serialize(data), Encoding.UTF8, "application/json");
            if (!String.IsNullOrEmpty(bearer)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            // Cancellation by the caller's token also lands here as "unavailable", so callers
            // cannot tell it apart from an outage.
            try
            {
                using (var response = await http.SendAsync(request, cancel))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound || response.StatusCode == System.Net.HttpStatusCode.BadGateway) return Failure("unavailable");
                    string text = await response.Content.ReadAsStringAsync();
                    AccountResponse result = serializer.Deserialize<AccountResponse>(text);
                    // The body's ok flag must agree with the HTTP status: a 401 with ok false
                    // passes through, but ok true with a 400 becomes "unavailable".
                    return result != null && result.ok == response.IsSuccessStatusCode ? result : Failure("unavailable");
                }
            }
            catch (System.Net.Http.HttpRequestException) { return Failure("unavailable"); }
            catch (System.Threading.Tasks.TaskCanceledException) { return Failure("unavailable"); }
            catch (System.InvalidOperationException) { return Failure("unavailable"); }
            catch (ArgumentException) { return Failure("unavailable"); }
        }
    }

    private static AccountResponse Failure(string error)
    {
        return new AccountResponse { ok = false, error = error };
    }

    /// <summary>
    /// Null, "unavailable" and any unlisted code fall to the default message.
    /// </summary>
    internal static string Message(string error)
    {
        switch (error)
        {
            case "invalid_input": return "Перевір адресу, код або вимоги до пароля.";
            case "invalid_code": return "Код неправильний або прострочений. Можна запросити новий.";
            case "invalid_credentials": return "Адреса або пароль неправильні.";
            case "not_verified": return "Підтвердь пошту. Запроси код, якщо листа ще немає.";
            case "rate_limited": return "Забагато запитів. Спробуй трохи пізніше.";
            case "unauthorized": return "Сесія закінчилася. Увійди ще раз.";
            case "already_linked": return "Акаунт уже прив’язаний до іншого ігрового профілю.";
            default: return "Сервіс тимчасово недоступний. Спробуй пізніше.";
        }
    }

    public void Dispose() { http.Dispose(); }
}
