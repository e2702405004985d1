/*
 * An exception carrying an optional HTTP status, plus a mapping from any exception to a Russian
 * message for the user.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace VeldeRia;

public sealed class VeldeRiaException(string message, HttpStatusCode? statusCode = null)
    : Exception(message)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;

    /// <summary>
    /// Arms match in order: a timeout's OperationCanceledException gets the wait message, and
    /// unknown types get the generic retry text.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        VeldeRiaException veldeRia => veldeRia.Message,
        OperationCanceledException => "Превышено время ожидания ответа. Повторите попытку.",
        HttpRequestException => "Не удалось связаться с VeldeRia. Проверьте интернет.",
        JsonException => "Сервис вернул ответ в неожиданном формате.",
        _ => "Не удалось выполнить действие. Повторите попытку."
    };
}
