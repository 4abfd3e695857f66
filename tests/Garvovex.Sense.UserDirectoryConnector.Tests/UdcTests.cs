/*
 * Checks UdcSetting's type validation, UdcLocalizedResource's lookup through its static
 * ResourceManager, the status codes and chained messages of the connector exceptions, and the
 * normalization and equality of UdcEntity and UdcAttribute.
 */
using System.Globalization;
using System.Net;
using System.Resources;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;

namespace Garvovex.Sense.UserDirectoryConnector.Tests;

/// <summary>
/// The property name serves as the resource key, and the property's value as the fallback.
/// </summary>
public static class Texts
{
    public static string Greeting => "Hello {0}";
    public static string Absent => "fallback";
}

/// <summary>
/// UdcLocalizedResource.ResourceManager is static, so tests sharing this collection run one after
/// another rather than overwriting it.
/// </summary>
[Collection("ResourceManager")]
public class UdcTests
{
    [Fact]
    public void SettingValueIsCheckedByItsType()
    {
        var number = new UdcSetting("General", "Port", false, SettingType.Int, "");
        number.Value = "12";
        Assert.Throws<ArgumentException>(() => number.Value = "1.5");
        Assert.Equal("12", (string)number);

        var flag = new UdcSetting("General", "Enabled", false, SettingType.Bool, "false");
        // Bool parsing accepts "TRUE" in any case but rejects an empty string, and a null default
        // throws in the constructor, while a String setting accepts null.
        flag.Value = "TRUE";
        Assert.Throws<ArgumentException>(() => flag.Value = "");
        Assert.Throws<ArgumentException>(() => new UdcSetting("General", "Enabled", false, SettingType.Bool, null));

        var text = new UdcSetting("General", "Name", false, SettingType.String, null) { Value = "anything" };
        Assert.Equal("anything", text.ToString());
        Assert.Equal("General", text.LocalizedCategory);
    }

    [Fact]
    public void LocalizedTextComesFromTheResourceManagerOrTheProperty()
    {
        UdcLocalizedResource.ResourceManager = null;
        var resource = new UdcLocalizedResource(() => Texts.Greeting, "you");
        Assert.False(resource.IsLocalizable);
        Assert.Equal("Hello you", resource.GetText(CultureInfo.InvariantCulture));

        try
        {
            UdcLocalizedResource.ResourceManager = new TextsResourceManager();
            Assert.True(resource.IsLocalizable);
            // Greeting is found under its property name and formatted; Absent gets null from the
            // manager and falls back to its property; a lambda that reads no property returns its
            // string unformatted.
            Assert.Equal("Bonjour you", resource.GetText(CultureInfo.InvariantCulture));
            Assert.Equal("fallback", UdcLocalizedResource.GetText(CultureInfo.InvariantCulture, () => Texts.Absent));
            Assert.Equal("literal {0}", UdcLocalizedResource.GetText(CultureInfo.InvariantCulture, () => "literal {0}"));
        }
        finally
        {
            UdcLocalizedResource.ResourceManager = null;
        }
    }

    [Fact]
    public void ExceptionsCarryStatusCodesAndChainedMessages()
    {
        var inner = new InvalidUserInputException("Bad path");
        var outer = new UdcException(() => Texts.Absent, inner);
        Assert.Equal(HttpStatusCode.BadRequest, inner.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, outer.StatusCode);
        // The outer text and the inner message are joined with " -> "; an exception built from
        // only an inner one has a null Message.
        Assert.Equal("fallback -> Bad path", outer.Message);
        Assert.Null(new UdcException(new IOException("io")).Message);
        outer.StatusCode = HttpStatusCode.NotFound;
        Assert.Equal(HttpStatusCode.NotFound, outer.StatusCode);
    }

    [Fact]
    public void EntityAndAttributesNormalizeAndCompare()
    {
        var user = new UdcEntity { Account = "  Alice ", Attributes = new HashSet<UdcAttribute>() };
        Assert.Equal("alice", user.Account);
        Assert.Equal("alice", user.ExternalId);

        user.Attributes.Add(new UdcAttribute(AttributeType.Email, "a@x.org"));
        user.Attributes.Add(new UdcAttribute("Email", "a@x.org", "other name"));
        user.Attributes.Add(new UdcAttribute("shoe size", "42"));
        // The enum form and the string "Email" with a different name count as one attribute, so
        // the name does not affect equality.
        Assert.Equal(2, user.Attributes.Count);
        var custom = user.Attributes.Single(a => a.Id == "42");
        Assert.Equal(AttributeType.Custom, custom.TypeAsEnum);
        Assert.Equal("shoe size", custom.Type);
        // With no name given, the custom attribute's value serves as its Id and FullName, while
        // Type keeps the raw string.
        Assert.Equal("42", custom.FullName);
        // Type names match case-sensitively: "email" does not equal the Email enum form.
        Assert.NotEqual(new UdcAttribute("email", "a@x.org"), new UdcAttribute(AttributeType.Email, "a@x.org"));
    }

    private sealed class TextsResourceManager : ResourceManager
    {
        public override string GetString(string name, CultureInfo culture) => name == nameof(Texts.Greeting) ? "Bonjour {0}" : null;
    }
}
