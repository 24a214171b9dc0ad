/*
 * Tests IISInstaller site and pool creation against the IIS configuration the fixture prepares,
 * read back through ServerManager. A created site gets its folder on disk, one HTTP binding and
 * its own pool under ApplicationPoolIdentity. Every refused input must leave iis.xml byte-for-byte
 * unchanged. Pool names follow the dialog kind: site name for a basic site, project name plus
 * Backend for a backend one.
 */
using Microsoft.Web.Administration;
using torvodex.Helpers;
using torvodex.Models;

namespace torvodex.Tests;

[Collection("State")]
public class IISTests
{
    private readonly StateFixture _state;
    private readonly IISInstaller _installer = new IISInstaller();

    public IISTests(StateFixture state)
    {
        _state = state;
        _state.Reset();
    }

    [Fact]
    public void CreatesASiteWithItsPoolAndBinding()
    {
        var folder = Path.Combine(_state.Root, "nuevo");

        // The error goes in as the assertion message, so a failure shows why the site was refused.
        Assert.True(_installer.CreateSite("Nuevo", "obrivia.local", "8090", folder, SiteDialog.Basic, "", out var error), error);

        Assert.Equal([StateFixture.SiteName, "Nuevo"], IISInstaller.GetIISWebSites());
        // A lower-case lookup finds the site created as "Nuevo", so site names match regardless of
        // case.
        Assert.Equal(folder, IISInstaller.GetSitePhysicalPath("nuevo"));
        Assert.True(Directory.Exists(folder));
        // Creating a basic site also records its folder as BasePath in config.
        Assert.Equal(folder, ConfigManager.Config.BasePath);
        using var manager = new ServerManager();
        var binding = Assert.Single(manager.Sites["Nuevo"].Bindings);
        // Binding information reads all addresses, port 8090, host header obrivia.local.
        Assert.Equal(("http", "*:8090:obrivia.local"), (binding.Protocol, binding.BindingInformation));
        Assert.Equal("Nuevo.ApplicationPool", manager.Sites["Nuevo"].Applications["/"].ApplicationPoolName);
        Assert.Equal(ProcessModelIdentityType.ApplicationPoolIdentity, manager.ApplicationPools.Single(p => p.Name == "Nuevo.ApplicationPool").ProcessModel.IdentityType);
    }

    /// <summary>
    /// Each row breaks one rule: a blank folder, port 0, a port above 65535, a non-numeric port, a
    /// name that clashes with an existing site apart from case, and port 8085 with no host header.
    /// </summary>
    [Theory]
    [InlineData("Otro", "", "8091", " ", "El directorio físico no puede estar vacío.")]
    [InlineData("Otro", "", "0", "otro", "El puerto especificado no es válido.")]
    [InlineData("Otro", "", "65536", "otro", "El puerto especificado no es válido.")]
    [InlineData("Otro", "", "http", "otro", "El puerto especificado no es válido.")]
    [InlineData("default web site", "", "8091", "otro", "Ya existe un sitio con el nombre 'default web site'.")]
    [InlineData("Otro", "", "8085", "otro", "Ya existe un binding HTTP conflictivo en *: 8085. Cambia el host header o el puerto.")]
    public void RefusesASiteAndWritesNothing(string name, string host, string port, string folder, string expected)
    {
        // Snapshot of the IIS configuration file, to prove a refusal writes nothing.
        var before = File.ReadAllText(Path.Combine(_state.Root, "iis.xml"));

        // A blank folder is passed untouched so the emptiness check sees it; any other folder is
        // made absolute under the test root.
        Assert.False(_installer.CreateSite(name, host, port, folder.Trim() == "" ? folder : Path.Combine(_state.Root, folder), SiteDialog.Frontend, "P", out var error));

        Assert.Equal(expected, error);
        Assert.Equal(before, File.ReadAllText(Path.Combine(_state.Root, "iis.xml")));
    }

    [Fact]
    public void SamePortWithAnotherHostIsNoConflict()
    {
        // The same port 8085 that clashes without a host header is accepted with one.
        Assert.True(_installer.CreateSite("Otro", "otro.local", "8085", Path.Combine(_state.Root, "otro"), SiteDialog.Backend, "P", out var error), error);
        using var manager = new ServerManager();
        Assert.Contains(manager.ApplicationPools, p => p.Name == "P.Backend.ApplicationPool");
    }

    [Fact]
    public void CreatesABackendPoolOnce()
    {
        using var manager = new ServerManager();

        Assert.True(_installer.CreatePoolBackend("Api.Pool", manager, out _));
        // A created pool is also recorded as the backend pool in config.
        Assert.Equal("Api.Pool", ConfigManager.Config.BackendAppPool);
        Assert.Contains(manager.ApplicationPools, p => p.Name == "Api.Pool");

        // Pool names compare regardless of case, so a name differing only in case is refused.
        Assert.False(_installer.CreatePoolBackend("api.pool", manager, out var error));
        Assert.Equal("Ya existe un Application Pool con el nombre 'api.pool'.", error);
    }
}
