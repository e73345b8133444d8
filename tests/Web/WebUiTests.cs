using Bunit;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Components.Pages;
using GARVIRIO.NET.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using NSubstitute;
using Radzen;

namespace GARVIRIO.NET.Tests.Web;

/// <summary>
/// Renders the web UI's own pages with bunit; the API behind each client service is replaced by a substitute.
/// </summary>
public class WebUiTests : BunitContext
{
    private readonly IStreamClientService streams = Substitute.For<IStreamClientService>();
    private readonly ICertificateClientService certificates = Substitute.For<ICertificateClientService>();
    private readonly IHaProxyClientService haProxy = Substitute.For<IHaProxyClientService>();

    public WebUiTests()
    {
        this.JSInterop.Mode = JSRuntimeMode.Loose;
        this.Services.AddRadzenComponents();
        this.Services.AddSingleton(this.streams);
        this.Services.AddSingleton(this.certificates);
        this.Services.AddSingleton(this.haProxy);
        this.AddAuthorization().SetAuthorized("admin@example.com");
    }

    [Fact]
    public void LoginFormPostsEmailAndPasswordToAccountLogin()
    {
        var form = this.Render<Login>().Find("form");

        Assert.Equal("post", form.GetAttribute("method"));
        Assert.Equal("/account/login", form.GetAttribute("action"));
        Assert.NotNull(form.QuerySelector("input[name=email]"));
        Assert.NotNull(form.QuerySelector("input[name=password]"));
    }

    [Fact]
    public void StreamListShowsTheStreamsTheClientServiceFetched()
    {
        this.streams.GetAllAsync().Returns([new StreamDto(1, 9000, "backend.local", 3306, "tcp", true, DateTime.UtcNow, null)]);

        var page = this.Render<Streams>();

        page.WaitForAssertion(() => Assert.Contains("backend.local:3306", page.Markup));
    }

    [Fact]
    public void StreamFormRefusesAnEmptyForwardingHost()
    {
        var page = this.Render<StreamCreate>();
        page.Find("#incomingPort input").Change("9000");

        ClickButton(page, "Create Stream");

        Assert.Contains("Forwarding host is required", page.Markup);
        this.streams.DidNotReceiveWithAnyArgs().CreateAsync(default!);
    }

    [Fact]
    public void CertificateCreateSendsTheEnteredDomainsToTheClientService()
    {
        var page = this.Render<CertificateCreate>();
        page.Find("#domains").Change("a.example.com\nb.example.com");
        page.Find("#email").Change("admin@example.com");

        ClickButton(page, "Create Certificate");

        this.certificates.Received().CreateAsync(Arg.Is<CreateCertificateDto>(d =>
            d.Provider == "letsencrypt" && d.AcmeEmail == "admin@example.com" &&
            d.DomainNames.SequenceEqual(new[] { "a.example.com", "b.example.com" })));
    }

    [Fact]
    public void CertificateCreateRefusesAnEmptyDomainList()
    {
        var page = this.Render<CertificateCreate>();
        page.Find("#domains").Change(" \n ");

        ClickButton(page, "Create Certificate");

        Assert.Contains("At least one domain name is required", page.Markup);
        this.certificates.DidNotReceiveWithAnyArgs().CreateAsync(default!);
    }

    [Fact]
    public void CertificateEditSendsTheEnteredFieldsToUpdate()
    {
        this.certificates.GetByIdAsync(5).Returns(new CertificateDto(5, "old", "custom", ["a.example.com"], null, null, false, null, null, DateTime.UtcNow, null));
        this.certificates.UpdateAsync(5, Arg.Any<UpdateCertificateDto>()).Returns(true);
        var page = this.Render<CertificateEdit>(p => p.Add(c => c.Id, 5));
        page.Find("#name").Change("renamed");

        ClickButton(page, "Save Changes");

        this.certificates.Received().UpdateAsync(5, new UpdateCertificateDto("renamed", false, null, null, null));
    }

    [Fact]
    public void SniRouteListShowsTheRoutesTheClientServiceFetched()
    {
        this.haProxy.GetAllRoutesAsync().Returns([new SniRouteDto(1, 8443, "app.example.com", "10.0.0.5", 443, "tcp", false, null, null, false, null, null, null, null, null, null, true, 1, DateTime.UtcNow, null)]);

        var page = this.Render<SniRoutes>();

        page.WaitForAssertion(() => Assert.Contains("10.0.0.5:443", page.Markup));
        Assert.Contains("app.example.com", page.Markup);
    }

    [Fact]
    public void ProxyHostCreateShowsTheErrorWhenTheServiceAnswersNull()
    {
        var proxyHosts = Substitute.For<IProxyHostService>();
        proxyHosts.CreateAsync(Arg.Any<CreateProxyHostDto>()).Returns((ProxyHostDto?)null);
        this.Services.AddSingleton(proxyHosts);
        this.Services.AddSingleton(Substitute.For<IUserClientService>());
        this.Services.AddSingleton(Substitute.For<IAccessListClientService>());
        this.Services.AddSingleton(Substitute.For<IClientCaCertificateClientService>());
        var page = this.Render<ProxyHostCreate>();
        page.Find("#domains").Change("taken.example.com");

        ClickButton(page, "Create Proxy Host");

        page.WaitForAssertion(() => Assert.Contains("Failed to create proxy host", page.Markup));
        Assert.DoesNotContain("created successfully", page.Markup);
    }

    [Fact]
    public void RedirectionHostEditSendsNoCertificateAsZeroAndShowsARefusedSave()
    {
        var redirections = Substitute.For<IRedirectionHostClientService>();
        redirections.GetByIdAsync(4).Returns(new RedirectionHostDto(4, ["old.example.com"], "https", "new.example.com", 301, true, false, "", true, null, null, false, DateTime.UtcNow, null));
        redirections.UpdateAsync(4, Arg.Any<UpdateRedirectionHostDto>()).Returns(false);
        this.Services.AddSingleton(redirections);
        var page = this.Render<RedirectionHostEdit>(p => p.Add(c => c.Id, 4));

        ClickButton(page, "Save Changes");

        page.WaitForAssertion(() => Assert.Contains("Failed to update redirection host", page.Markup));
        redirections.Received().UpdateAsync(4, Arg.Is<UpdateRedirectionHostDto>(d => d.CertificateId == 0));
    }

    [Fact]
    public void ClientCaPageOpensItsForm()
    {
        this.Services.AddSingleton(Substitute.For<IClientCaCertificateClientService>());
        var page = this.Render<ClientCaCertificates>();

        ClickButton(page, "Add Client CA");

        Assert.Contains("Add Client CA Certificate", page.Markup);
        Assert.NotNull(page.Find("input[type=file]"));
    }

    private static void ClickButton(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Contains(text)).Click();
}
