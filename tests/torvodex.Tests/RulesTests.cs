/*
 * Checks the input rules: which SA passwords are accepted and which message a rejected one gets,
 * how project names and IIS virtual paths are normalized, and when a folder counts as empty.
 */
using torvodex.Helpers;
using torvodex.Services;

namespace torvodex.Tests;

public class RulesTests
{
    /// <summary>
    /// Each rejected row breaks one rule, and its expected text is the message for that rule;
    /// "Casa1234!" passes every other rule but contains "sa".
    /// </summary>
    [Theory]
    [InlineData("Ab1!xyz", "La contraseña debe tener al menos 8 caracteres.")]
    [InlineData("abcdefg1!", "Debe incluir al menos una mayúscula.")]
    [InlineData("ABCDEFG1!", "Debe incluir al menos una minúscula.")]
    [InlineData("Abcdefgh!", "Debe incluir un número.")]
    [InlineData("Abcdefgh1", "Debe incluir un símbolo especial.")]
    [InlineData("Casa1234!", "No debe contener 'sa'.")]
    [InlineData("Obrivi4!x", "")]
    public void SaPasswordRules(string password, string message)
    {
        // A password is valid only when its expected message is empty, so a valid password must
        // also set error to "" rather than null.
        Assert.Equal(message == "", NavigationManager.IsValidSaPassword(password, out var error));
        Assert.Equal(message, error);
    }

    [Fact]
    public void NormalizesProjectNamesAndVirtualPaths()
    {
        // Spaces and hyphens become underscores and accents are removed, so "Ñandú" becomes
        // "Nandu".
        Assert.Equal("Mi_Proyecto_Nandu_2", Utils.NormalizeProjectName("Mi Proyecto Ñandú-2"));
        // A blank path becomes the root "/".
        Assert.Equal("/", Utils.NormalizeVirtualPath("  "));
        Assert.Equal("/app", Utils.NormalizeVirtualPath(" app "));
        Assert.Equal("/app/api", Utils.NormalizeVirtualPath("/app/api"));
    }

    [Fact]
    public void ADirectoryIsEffectivelyEmptyWithAtMostALoneWebConfig()
    {
        var dir = Directory.CreateTempSubdirectory("torvodex-empty-").FullName;
        Assert.True(Utils.IsDirectoryEffectivelyEmpty(dir, ignoreSingleWebConfig: false));

        // A lone Web.config still counts as empty when ignoreSingleWebConfig is true.
        File.WriteAllText(Path.Combine(dir, "Web.config"), "");
        Assert.True(Utils.IsDirectoryEffectivelyEmpty(dir, ignoreSingleWebConfig: true));
        Assert.False(Utils.IsDirectoryEffectivelyEmpty(dir, ignoreSingleWebConfig: false));

        // A subdirectory makes the folder non-empty even when the Web.config is ignored.
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        Assert.False(Utils.IsDirectoryEffectivelyEmpty(dir, ignoreSingleWebConfig: true));
        // A folder that does not exist is reported as not empty, and no exception is thrown.
        Assert.False(Utils.IsDirectoryEffectivelyEmpty(Path.Combine(dir, "no-existe"), ignoreSingleWebConfig: true));
    }
}
