/*
 * Renders a centered sign-in style page shell by building the render tree by hand. An outer flex
 * wrapper holds a fixed-width container with static brand markup, a card that hosts the routed
 * page's Body, and a footer. The error banner and an inline style block follow as siblings of that
 * wrapper. Every piece except Body comes from a compile-time string constant inserted as raw
 * markup, so only the card's contents change between renders. The class names used in
 * BuildRenderTree are styled only in StyleMarkup, so renaming one means renaming the other.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace GARVIRIO.NET.Web.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    /// <summary>
    /// Passed to AddMarkupContent, so it is emitted verbatim with no encoding; anything added here
    /// must be well-formed HTML or it will corrupt the surrounding tree.
    /// </summary>
    private const string BrandMarkup = """
        <div class="sg-auth-brand"><svg class="sg-auth-logo" viewBox="0 0 64 64" fill="none" xmlns="http://www.w3.org/2000/svg"><path d="M32 4L8 16v16c0 14.36 10.24 27.76 24 32 13.76-4.24 24-17.64 24-32V16L32 4z" fill="#58a6ff" fill-opacity="0.2" stroke="#58a6ff" stroke-width="3"></path>
                        <path d="M32 20v16m-8-8h16" stroke="#c9d1d9" stroke-width="3" stroke-linecap="round"></path></svg>
                    <h1 class="sg-auth-title"><span class="silver">Silver</span><span class="guard">GUARD</span></h1>
                    <p class="sg-auth-subtitle">Reverse Proxy Manager</p></div>
        """;

    /// <summary>
    /// Rendered inside the container just below the card, so it shares the container's 400px
    /// maximum width and centered text.
    /// </summary>
    private const string FooterMarkup = """<div class="sg-auth-footer"><p>Powered by CalroDor</p></div>""";

    /// <summary>
    /// The blazor-error-ui id is the element Blazor's client script reveals on an unhandled error;
    /// the "." link reloads the current page and the dismiss span hides the banner.
    /// </summary>
    private const string ErrorUiMarkup = """
        <div id="blazor-error-ui" data-nosnippet>
            An unhandled error has occurred.
            <a href="." class="reload">Reload</a>
            <span class="dismiss">X</span></div>
        """;

    /// <summary>
    /// The colors come from var(--sg-...) custom properties that this block reads but never
    /// declares. The rules under .sg-auth-card style the form inputs, buttons and .error-message of
    /// whatever page is placed in Body.
    /// </summary>
    private const string StyleMarkup = """
        <style>
            .sg-auth-layout {
                min-height: 100vh;
                display: flex;
                align-items: center;
                justify-content: center;
                background: linear-gradient(135deg, var(--sg-bg-primary) 0%, #0a0e14 100%);
                padding: 24px;
            }

            .sg-auth-container {
                width: 100%;
                max-width: 400px;
                text-align: center;
            }

            .sg-auth-brand {
                margin-bottom: 32px;
            }

            .sg-auth-logo {
                width: 80px;
                height: 80px;
                margin-bottom: 16px;
            }

            .sg-auth-title {
                font-size: 2rem;
                font-weight: 700;
                margin: 0;
                letter-spacing: -1px;
            }

            .sg-auth-title .silver {
                color: var(--sg-silver-200);
            }

            .sg-auth-title .guard {
                color: var(--sg-blue-primary);
            }

            .sg-auth-subtitle {
                color: var(--sg-silver-400);
                margin-top: 8px;
                font-size: 0.9rem;
            }

            .sg-auth-card {
                background-color: var(--sg-bg-secondary);
                border: 1px solid var(--sg-border);
                border-radius: 16px;
                padding: 32px;
                box-shadow: var(--sg-shadow-lg);
            }

            .sg-auth-footer {
                margin-top: 24px;
                color: var(--sg-silver-400);
                font-size: 0.8rem;
            }

            .sg-auth-footer p {
                margin: 0;
            }

            /* Form styling within auth card */
            .sg-auth-card h2 {
                color: var(--sg-silver-100);
                font-size: 1.5rem;
                font-weight: 600;
                margin: 0 0 24px 0;
            }

            .sg-auth-card .form-group {
                margin-bottom: 20px;
                text-align: left;
            }

            .sg-auth-card label {
                display: block;
                color: var(--sg-silver-300);
                font-size: 0.875rem;
                font-weight: 500;
                margin-bottom: 8px;
            }

            .sg-auth-card input[type="email"],
            .sg-auth-card input[type="password"],
            .sg-auth-card input[type="text"] {
                width: 100%;
                padding: 12px 16px;
                background-color: var(--sg-bg-tertiary);
                border: 1px solid var(--sg-border);
                border-radius: 8px;
                color: var(--sg-silver-200);
                font-size: 1rem;
                transition: var(--sg-transition-fast);
            }

            .sg-auth-card input:focus {
                outline: none;
                border-color: var(--sg-blue-primary);
                box-shadow: 0 0 0 3px rgba(88, 166, 255, 0.2);
            }

            .sg-auth-card button[type="submit"] {
                width: 100%;
                padding: 14px 24px;
                background-color: var(--sg-blue-primary);
                border: none;
                border-radius: 8px;
                color: white;
                font-size: 1rem;
                font-weight: 600;
                cursor: pointer;
                transition: var(--sg-transition-fast);
                margin-top: 8px;
            }

            .sg-auth-card button[type="submit"]:hover {
                background-color: var(--sg-blue-secondary);
            }

            .sg-auth-card .error-message {
                background-color: rgba(248, 81, 73, 0.15);
                border: 1px solid var(--sg-danger-muted);
                color: var(--sg-danger);
                padding: 12px 16px;
                border-radius: 8px;
                margin-bottom: 20px;
                font-size: 0.875rem;
            }
        </style>
        """;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diff can match the same frames across
    /// renders, and each OpenElement must be closed in the same nesting order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With min-height 100vh and flex centering, this wrapper places the container in the
        // middle of the viewport at any height.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sg-auth-layout");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sg-auth-container");
        builder.AddMarkupContent(4, BrandMarkup);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sg-auth-card");
        // Body is the routed page's content, so the child page's form lands inside the card and
        // picks up the card styles.
        builder.AddContent(7, Body);
        builder.CloseElement();

        builder.AddMarkupContent(8, FooterMarkup);
        // These two closes end the container and then the outer wrapper, so the error UI and
        // styles below sit outside the flex-centered area.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(9, ErrorUiMarkup);
        builder.AddMarkupContent(10, StyleMarkup);
    }
}
