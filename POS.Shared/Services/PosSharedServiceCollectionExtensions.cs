namespace POS.Shared.Services
{
    public static class PosSharedServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the API clients the shared components use. The host registers the "POS.Api"
        /// HTTP client and its own IClientAuthService, IAppShellProfile and
        /// IOutletConnectivityService.
        /// </summary>
        public static IServiceCollection AddPosSharedServices(this IServiceCollection services)
        {
            services.AddHttpClient();
            services.AddScoped<AuthApiClient>();
            return services;
        }
    }
}
