/*
 * Renders each page the gate answers with by itself as one complete HTML string: a status-coded
 * error page, a rate-limit page with a live countdown, and a maintenance notice. Every page
 * inlines the shared Css constant in a style tag, so it needs no other request to display. Error
 * picks its icon, title, message and colour class through GetErrorContent, keyed by status code
 * and, for 502, by the reason key the middleware derives from a failed connection. The methods
 * keep no state; callers set the status code and content type and write the returned string as the
 * body.
 */
using GARVIRIO.NET.TrafficGate.Services;

namespace GARVIRIO.NET.TrafficGate.Middleware;

/// <summary>
/// Generates the HTML error/status pages shown directly by TrafficGate.
/// These are NEVER forwarded from upstream — they are fully owned by SolmeRex.
/// </summary>
public static class TrafficGatePages
{
    // Shared inline CSS used by all TrafficGate-owned pages
    private const string Css = """
        *{box-sizing:border-box;margin:0;padding:0}
        body{
            font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;
            background:#1e1e2e;color:#e0e0ef;
            min-height:100vh;display:flex;align-items:center;justify-content:center;padding:24px;
        }
        .card{
            background:#2a2a3e;border:1px solid rgba(255,255,255,.08);border-radius:16px;
            padding:48px 40px;max-width:560px;width:100%;text-align:center;
            box-shadow:0 8px 32px rgba(0,0,0,.4);
        }
        .icon{font-size:64px;margin-bottom:24px;display:block}
        h1{font-size:28px;font-weight:700;color:#fff;margin-bottom:8px}
        .sub{font-size:13px;color:#00bbff;font-weight:600;margin-bottom:24px;letter-spacing:.5px;text-transform:uppercase}
        .msg{font-size:15px;line-height:1.7;color:#b0b0c8;margin-bottom:24px}
        .box{
            background:rgba(255,255,255,.04);border-left:3px solid #00bbff;border-radius:4px;
            padding:16px;margin-bottom:32px;text-align:left;
        }
        .box p{font-size:13px;color:#9090a8;margin:4px 0;line-height:1.5}
        .btn{
            display:inline-block;background:#00bbff;color:#1e1e2e;border:none;
            padding:12px 40px;border-radius:8px;font-size:15px;font-weight:700;
            cursor:pointer;transition:opacity .2s;text-decoration:none;
        }
        .btn:hover{opacity:.85}
        .btn:disabled{background:#444466;color:#666688;cursor:not-allowed;opacity:1}
        .footer{margin-top:40px;padding-top:24px;border-top:1px solid rgba(255,255,255,.06)}
        .footer p{font-size:12px;color:#606080;margin:4px 0}
        .footer strong{color:#808090}
        .countdown{font-size:56px;font-weight:700;color:#00bbff;margin:16px 0 4px}
        .countdown-lbl{font-size:13px;color:#8080a0;margin-bottom:24px}
        .spinner{
            border:3px solid rgba(255,255,255,.1);border-top-color:#00bbff;border-radius:50%;
            width:40px;height:40px;animation:spin .8s linear infinite;margin:16px auto;
        }
        @keyframes spin{to{transform:rotate(360deg)}}
        .err .box{border-left-color:#e53e3e}
        .warn .box{border-left-color:#f6ad55}
        .maint .sub{color:#4facfe}
        .maint .box{border-left-color:#4facfe}
        .maint .btn{background:#4facfe}
        """;

    /// <summary>
    /// Called for upstream 502, 503 and 504 answers and for failed connections; the text varies
    /// with code and reason, and the footer repeats the code with the render time.
    /// </summary>
    public static string Error(int code, string? reason, string host)
    {
        // For example, Error(502, "refused", host) gets the Connection Refused text with css
        // "err", so the card's class becomes "card err" and the .err .box rule turns the tip box
        // border red.
        var (icon, title, subtitle, message, css) = GetErrorContent(code, reason);
        // Taken at render time in UTC, so two renders of the same error differ in this footer
        // timestamp.
        string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // Reloads the current path and query but drops any #fragment; it sits inside a
        // double-quoted onclick attribute, so it must contain no double quotes.
        string btnJs = "window.location.href=window.location.origin+window.location.pathname+window.location.search;";
        // In this raw $ string single braces interpolate, and the braces inside Css arrive as an
        // inserted value, so they need no escaping.
        return $"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width,initial-scale=1">
            <title>{title} — SolmeRex</title>
            <style>{Css}</style>
            </head>
            <body>
            <div class="card {css}">
              <span class="icon">{icon}</span>
              <h1>{title}</h1>
              <div class="sub">HTTP {code}</div>
              <p class="msg">{message}</p>
              <div class="box">
                <p>&#x2022; Wait a few moments and refresh the page</p>
                <p>&#x2022; Check your internet connectivity</p>
                <p>&#x2022; Contact your administrator if the problem persists</p>
              </div>
              <button class="btn" onclick="{btnJs}">Try Again</button>
              <div class="footer">
                <p>Managed by <strong>SolmeRex Traffic Gate</strong></p>
                <p>Error {code} &mdash; {now} UTC</p>
              </div>
            </div>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Seconds comes from the gate's remaining cooldown or from the upstream Retry-After header; it
    /// is printed in the countdown and also seeds the script, so both start at the same number.
    /// </summary>
    public static string RateLimited(int seconds, string host)
    {
        // Continue sends the user to the site root, not back to the page that was blocked.
        string btnJs = "window.location.href=window.location.origin;";
        // An ordinary interpolated string, so the script's braces are doubled, and the tripled
        // braces around btnJs yield a brace, the btnJs text, then a brace. With seconds = 3 the
        // display ticks 2, 1, 0 a second apart, then the timer stops and the button is enabled as
        // Continue. When seconds is 0 or less the button is enabled at once; an unparseable
        // upstream Retry-After leaves 0 in the middleware and takes this path.
        string js = $"(function(){{var s={seconds},el=document.getElementById('cd'),btn=document.getElementById('btn');function enable(){{btn.disabled=false;btn.textContent='Continue';btn.onclick=function(){{{btnJs}}};}}if(s<=0){{enable();return;}}var t=setInterval(function(){{s--;el.textContent=s;if(s<=0){{clearInterval(t);enable();}}}},1000);}})();";
        // The ids cd and btn must match the script's getElementById calls; the button starts
        // disabled, so without script it stays on Please wait.
        return $"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width,initial-scale=1">
            <title>Rate Limit Exceeded &mdash; SolmeRex</title>
            <style>{Css}</style>
            </head>
            <body>
            <div class="card">
              <span class="icon">&#x23F1;</span>
              <h1>Rate Limit Exceeded</h1>
              <div class="sub">HTTP 429 &mdash; Too Many Requests</div>
              <p class="msg">You've made too many requests in a short period. Please wait while the limit resets.</p>
              <div class="box">
                <p>&#x2022; This restriction is temporary and will lift automatically</p>
                <p>&#x2022; Reduce the frequency of your requests</p>
                <p>&#x2022; Contact your administrator if you believe this is an error</p>
              </div>
              <div class="countdown" id="cd">{seconds}</div>
              <div class="countdown-lbl">seconds remaining</div>
              <button class="btn" id="btn" disabled>Please wait&hellip;</button>
              <div class="footer">
                <p>Managed by <strong>SolmeRex Traffic Gate</strong></p>
              </div>
            </div>
            <script>{js}</script>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Info must not be null: the middleware calls this only after IsMaintenanceModeAsync returned
    /// true, and reading EstimatedEnd from null would throw.
    /// </summary>
    public static string Maintenance(string host, MaintenanceInfo info)
    {
        // Rechecks by loading the site root; while maintenance is still on, the gate answers that
        // request with this page again.
        string js = "window.location.href=window.location.origin;";
        // When EstimatedEnd holds a DateTime the first bullet shows it to the minute with a UTC
        // label, printed as stored without conversion; otherwise end is empty and the list opens
        // with the generic bullets.
        string end = info.EstimatedEnd is DateTime estimatedEnd
            ? $"<p>&#x2022; Expected back by {estimatedEnd:yyyy-MM-dd HH:mm} UTC</p>"
            : string.Empty;
        // Only the maintenance message is HTML-encoded, so characters such as < or & show as text;
        // end goes in as markup because it is built just above.
        return $"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width,initial-scale=1">
            <title>Scheduled Maintenance — SolmeRex</title>
            <style>{Css}</style>
            </head>
            <body>
            <div class="card maint">
              <span class="icon">&#x1F6E0;</span>
              <h1>Scheduled Maintenance</h1>
              <div class="sub">We&#x2019;ll be back shortly</div>
              <p class="msg">{System.Net.WebUtility.HtmlEncode(info.Message)}</p>
              <div class="box">
                {end}
                <p>&#x2022; The service will be temporarily unavailable</p>
                <p>&#x2022; Your data is safe and will be available when we return</p>
                <p>&#x2022; We appreciate your patience</p>
              </div>
              <div class="spinner"></div>
              <br>
              <button class="btn maint" onclick="{js}">Check If We&#x2019;re Back</button>
              <div class="footer">
                <p>Managed by <strong>SolmeRex Traffic Gate</strong></p>
                <p>If you need immediate assistance, please contact your administrator.</p>
              </div>
            </div>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Returns the page values for a status code; reason is read only for 502, so Error(504,
    /// "refused") still gets the Gateway Timeout text.
    /// </summary>
    private static (string icon, string title, string subtitle, string message, string css)
        GetErrorContent(int code, string? reason)
    {
        // The middleware passes 502, 503 or 504 copied from the upstream response, or 502 with a
        // reason when the request itself failed.
        switch (code)
        {
            case 502:
                // An upstream 502 response arrives with reason null and falls to the default case
                // below.
                switch (reason)
                {
                    // Both keys share one page; network is the classifier's result for any other
                    // socket error code.
                    case "unreachable":
                    case "network":
                        return (
                            "&#x1F50C;",
                            "Backend Server Unreachable",
                            "Bad Gateway",
                            "The backend server cannot be reached on the network. It may be offline, on a different network segment, or a firewall may be blocking the connection.",
                            "err"
                        );
                    case "refused":
                        return (
                            "&#x1F6AB;",
                            "Connection Refused",
                            "Bad Gateway",
                            "The backend server actively refused the connection. The service may not be running, or it may be listening on a different port.",
                            "err"
                        );
                    // DNS and timeout failures use the warn class, giving the box an orange border
                    // instead of red.
                    case "dns":
                        return (
                            "&#x1F50D;",
                            "Host Not Found",
                            "Bad Gateway",
                            "The hostname for the backend service could not be resolved. Check that the domain name or IP address configured in the proxy host is correct.",
                            "warn"
                        );
                    // Covers a socket TimedOut as well as a TaskCanceledException or
                    // TimeoutException, which the classifier also maps to timeout.
                    case "timeout":
                        return (
                            "&#x23F1;",
                            "Connection Timed Out",
                            "Bad Gateway",
                            "The backend service took too long to respond. It may be under heavy load or temporarily unresponsive.",
                            "warn"
                        );
                    // Also taken for the upstream key, the classifier's result for a failure with
                    // no socket error underneath.
                    default:
                        return (
                            "&#x1F50C;",
                            "Service Temporarily Unavailable",
                            "Bad Gateway",
                            "We're unable to reach the backend service right now. It may be temporarily down or being updated.",
                            "err"
                        );
                }
            // Reached when the upstream itself answers 503; the gate's own maintenance mode
            // renders the Maintenance page instead.
            case 503:
                return (
                    "&#x1F6E0;",
                    "Service Unavailable",
                    "Service Unavailable",
                    "The service is currently unavailable. It may be down for maintenance or experiencing an outage.",
                    "err"
                );
            case 504:
                return (
                    "&#x23F1;",
                    "Gateway Timeout",
                    "Gateway Timeout",
                    "The backend service is taking too long to respond. Please try again in a moment.",
                    "warn"
                );
            // Any other code gets the generic Service Error text and the err class.
            default:
                return (
                    "&#x26A0;",
                    "Service Error",
                    $"Error {code}",
                    "An unexpected error occurred while processing your request.",
                    "err"
                );
        }
    }
}
