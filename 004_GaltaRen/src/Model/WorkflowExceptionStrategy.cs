/*
 * Converts an unsuccessful HTTP response into an exception: timeout, throttling and the 500, 502,
 * 503 and 504 statuses throw WorkflowException, any other failing status throws through
 * EnsureSuccessStatusCode, and a success status returns without effect.
 */
using System.Net;
using System.Net.Http;
using GaltaRen.Exceptions;

namespace GaltaRen.Model
{
    public static class WorkflowExceptionStrategy
    {
        public static void ThrowException(HttpResponseMessage response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                    throw new WorkflowException($"Workflow exception was thrown due to unsuccessful status code.");
                default:
                    response.EnsureSuccessStatusCode();
                    break;
            }
        }
    }
}
