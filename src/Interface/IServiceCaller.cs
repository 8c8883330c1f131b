/*
 * Calls the host service either with an XML envelope and method name or with JSON RequestData, and
 * returns the response through a callback. retryCount and hasRefreshedToken default to 0 and
 * false.
 */
using System;
using System.Threading.Tasks;
using Selvaro.Services;

namespace Selvaro.Interface
{
    public interface IServiceCaller
    {
        Task CallHostServiceWithXml<TResponse>(string envelope, string methodName, System.Action<TResponse, System.Exception> callback, int retryCount = 0, bool hasRefreshedToken = false);
        Task CallHostServiceWithJson<TResponse>(RequestData requestData, System.Action<TResponse, System.Exception> callback, int retryCount = 0, bool hasRefreshedToken = false);
    }
}
