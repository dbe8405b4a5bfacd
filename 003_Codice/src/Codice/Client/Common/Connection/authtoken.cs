/*
 * Decides whether a password string is an authentication token rather than a plain password. A
 * value counts as a token when it starts with one of two fixed prefixes. It also counts when the
 * text before its first dot decodes from Base64 into a JSON header whose typ field equals JWT.
 */
using System;
using System.Text.Json.Serialization;

using Codice.Utils.Buffers;

namespace Codice.Client.Common.Connection
{
    public static class AuthToken
    {
        public static bool IsToken(string password)
        {
            if (string.IsNullOrEmpty(password))
                return false;

            if (password.StartsWith(TOKEN_START))
            {
                return true;
            }

            if (password.StartsWith(TOKEN_JWT_START))
            {
                return true;
            }

            return TryCheckIsJwt(password);
        }

        /// <summary>
        /// Any decoding or JSON error ends as false, and the pooled buffer goes back to the pool in
        /// every case.
        /// </summary>
        static bool TryCheckIsJwt(string jwt)
        {
            ReadOnlySpan<char> jwtSpan = jwt.AsSpan();

            int indexOfFirstDot = jwtSpan.IndexOf(JWT_SEPARATOR);
            if (indexOfFirstDot < 0)
                return false;

            ReadOnlySpan<char> jwtHeaderBase64 = jwtSpan.Slice(0, indexOfFirstDot);

            // Upper bound of three bytes per four Base64 characters: a 36-character header gets a
            // 27-byte request.
            int maxHeaderSize = System.Buffers.Text.Base64.GetMaxDecodedFromUtf8Length(jwtHeaderBase64.Length);
            byte[] base64DecodeBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(maxHeaderSize);

            try
            {
                Span<byte> decodeBuffer = new Span<byte>(base64DecodeBuffer);

                // Text before the dot that Convert does not accept as Base64 makes the value not a
                // token.
                if (!Convert.TryFromBase64Chars(jwtHeaderBase64, decodeBuffer, out int decodedCount))
                    return false;

                ReadOnlySpan<byte> decodedHeader = decodeBuffer.Slice(0, decodedCount);

                var header = System.Text.Json.JsonSerializer.Deserialize<JwtHeader>(decodedHeader);
                // A JSON null literal deserializes to null, which also gives false.
                return header?.IsJwt() ?? false;
            }
            catch
            {
                return false;
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(base64DecodeBuffer);
            }
        }

        class JwtHeader
        {
            [JsonPropertyName("alg")]
            public string Algorithm { get; set; }

            [JsonPropertyName("typ")]
            public string Type { get; set; }

            public bool IsJwt() => Type == JWT_TYPE;
        }

        const string TOKEN_START = "TOKEN";
        const string TOKEN_JWT_START = "eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9";
        const char JWT_SEPARATOR = '.';
        const string JWT_TYPE = "JWT";
    }
}
