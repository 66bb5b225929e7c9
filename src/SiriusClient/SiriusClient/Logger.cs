/*
 * Receiver for the client's progress messages and failures, with optional HTTP status.
 */
using System;
using System.Net;

namespace Sirius
{
    public interface ISiriusLogger
    {
        void LogInfo(string message);

        void LogError(string message, HttpStatusCode? statusCode, Exception exception);
    }
}
