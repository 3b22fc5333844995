using PelmeTro.Domain.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace PelmeTro.Communication.Core;

/// <summary>
/// Registers communication services in dependency injection.
/// </summary>
public static class CommunicationServiceCollectionExtensions
{
    public static IServiceCollection AddCommunication(this IServiceCollection services)
    {
        services.AddScoped<ICommunicator, Communicator>();
        // The policy is a singleton built once. If no DeliveryRetryOptions is registered, the
        // default options are used instead of failing resolution.
        services.AddSingleton(sp => new DeliveryRetryPolicy(sp.GetService<DeliveryRetryOptions>() ?? new DeliveryRetryOptions()));
        services.AddScoped<DeliveryWorker>();
        return services;
    }

    /// <summary>
    /// Registers <see cref="FileService"/> and <see cref="ImageService"/>, and exposes the file service
    /// as the storage port.
    /// </summary>
    public static IServiceCollection AddFileStorage(this IServiceCollection services)
    {
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<IImageService, ImageService>();
        // Expose the same file service instance as the storage port too.
        services.AddScoped<IFileStore>(sp => sp.GetRequiredService<IFileService>());
        return services;
    }

    /// <summary>
    /// Registers the group-room services, with <see cref="InMemoryRoomPresenceStore"/> as the
    /// singleton presence store.
    /// </summary>
    public static IServiceCollection AddRooms(this IServiceCollection services)
    {
        // The presence store is a singleton held in memory. Presence is shared across all scopes
        // of this process but is not persisted or shared with other instances.
        services.AddSingleton<IRoomPresenceStore, InMemoryRoomPresenceStore>();
        services.AddScoped<IRoomService, RoomService>();
        return services;
    }
}
