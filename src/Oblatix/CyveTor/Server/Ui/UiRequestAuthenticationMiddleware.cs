/*
 * Middleware that puts the signed-in user's context in place and dispatches UI requests by
 * reflection. The request type is found by class name among types marked with UiRequestAttribute,
 * and the body is read as that type. The handler for the request and response types is resolved
 * from the request services and called, and its result is written back as JSON. Other paths go on
 * to the next middleware, and an UnauthorizedAccessException from either branch becomes 403 while
 * the response has not started.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Ui
{
    /// <summary>
    /// Puts the signed-in user's context in place for the rest of the request, answers a refused
    /// operation with 403, and serves the UI requests: POST /ui-request/{RequestTypeName} with the
    /// request as JSON.
    /// </summary>
    public class UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        private const string UiRequestPath = "/ui-request";

        /// <summary>
        /// Built once for the type. Keys are plain class names, so two marked types with the same
        /// name make ToDictionary throw.
        /// </summary>
        private static readonly Dictionary<string, Type> UiRequestTypes = typeof(UiRequestAttribute).Assembly.GetTypes()
            .Where(type => type.GetCustomAttribute<UiRequestAttribute>() is not null)
            .ToDictionary(type => type.Name);

        public async Task InvokeAsync(HttpContext context, IUserContextScopeFactory userContextScopeFactory, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            // The sign-in leaves the signed-in user in the request's items. The context is put in place
            // here, not in an awaited method, so that it flows on into the rest of the request.
            using IDisposable? userContextScope = context.Items[typeof(ServerUser)] is ServerUser user
                ? userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.For(user), SettingsScopes.User(user.UserId)))
                : null;
            try
            {
                // For "/ui-request/Foo", rest is "/Foo" and the name becomes "Foo". Requests that
                // are not POST go to the next middleware.
                if (context.Request.Path.StartsWithSegments(UiRequestPath, out var rest) && HttpMethods.IsPost(context.Request.Method))
                    await HandleUiRequestAsync(context, rest.Value?.Trim('/') ?? "", userContextScope is not null, authorizationTokenAccessor.Token);
                else
                    await next(context);
            }
            catch (UnauthorizedAccessException) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        }

        private static async Task HandleUiRequestAsync(HttpContext context, string requestTypeName, bool signedIn, AuthorizationToken token)
        {
            // Without a sign-in the answer is 401, whatever name was asked for.
            if (!signedIn)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            if (!UiRequestTypes.TryGetValue(requestTypeName, out Type? requestType))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            UiRequestAccess access = requestType.GetCustomAttribute<UiRequestAttribute>()!.Access;
            // The exception is caught in InvokeAsync and answered with 403.
            if (access == UiRequestAccess.OperationAdministration && !token.IsAuthorized(Operation.EditSettings))
                throw new UnauthorizedAccessException($"{requestTypeName} needs operation administration.");

            // The response type is the argument of the single IRequest<> that the request type
            // implements. Single throws if there is none or more than one.
            Type responseType = requestType.GetInterfaces()
                .Single(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IRequest<>))
                .GetGenericArguments()[0];
            object request = await JsonSerializer.DeserializeAsync(context.Request.Body, requestType, UiRequestJsonOptions.DefaultNotIndented, context.RequestAborted)
                             ?? throw new BadHttpRequestException("The request body is empty.");

            object handler = context.RequestServices.GetService(typeof(IRequestHandler<,>).MakeGenericType(requestType, responseType))
                             ?? throw new InvalidOperationException($"No handler is registered for {requestTypeName}.");
            // Handle is called by reflection, and Result is read by reflection from the finished
            // task because its type is known only at run time.
            var handling = (Task)handler.GetType().GetMethod("Handle")!.Invoke(handler, [request, context.RequestAborted])!;
            await handling;
            object? response = handling.GetType().GetProperty("Result")!.GetValue(handling);

            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(context.Response.Body, response, responseType, UiRequestJsonOptions.DefaultNotIndented, context.RequestAborted);
        }
    }
}
