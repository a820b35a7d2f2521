/*
 * Adds UiRequestAuthenticationMiddleware to the pipeline at the point where UseUi is called,
 * passing no extra arguments.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>(Array.Empty<Object?>());
        }
    }
}
