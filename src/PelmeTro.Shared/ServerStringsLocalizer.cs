/*
 * Creates a string localizer for ServerStrings from the given factory or, when none is passed,
 * from a resource-manager factory with default options and logging switched off.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace PelmeTro.Shared;

/// <summary>Builds a localizer over ServerStrings.resx for callers without DI localization.</summary>
public static class ServerStringsLocalizer
{
    public static IStringLocalizer<ServerStrings> CreateLocalizer(IStringLocalizerFactory? factory = null)
    {
        factory ??= new ResourceManagerStringLocalizerFactory(
            Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);
        return new StringLocalizer<ServerStrings>(factory);
    }
}
