/*
 * Checks a username and credential against a remote token endpoint in two stages. Challenge first
 * posts a password grant. A 200 accepts; otherwise a requires_verification error body is decoded
 * from base64url JSON into a context token and a provider list. Depending on the providers and on
 * how passwordInfo split the credential, it then posts an otp or push grant with that token, or
 * returns a Challenge result whose State is the token. ChallengeResponse finishes that step with a
 * code supplied later. Authenticate is an older path that returns only a bool and uses
 * HandleVerificationAsync. CreateClient builds the HttpClient that every post of one request goes
 * through.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    internal class WebAuthenticator
    {
        /// <summary>
        /// Relative path resolved against the BaseAddress set in CreateClient; password, push and
        /// otp grants all post here.
        /// </summary>
        private const string TargetResource = "/authorize/token";

        /// <summary>
        /// First attempt for a user. Blank username or credential throws ArgumentException. A
        /// missing client id returns Reject without any network call. Otherwise the result is
        /// Accept, Reject, or Challenge with State to pass to ChallengeResponse.
        /// </summary>
        internal static async Task<AuthenticationResult> Challenge( string username, string credential, string requestingIP )
        {
            if ( string.IsNullOrWhiteSpace( username ) )
                throw new ArgumentException( "Invalid username format." );

            if ( string.IsNullOrWhiteSpace( credential ) )
                throw new ArgumentException( "Invalid password format." );

            string clientId = Settings.GetClientID();

            if ( String.IsNullOrWhiteSpace( clientId ) )
            {
                Log.LogEvent( "Invalid client id defined!", EventLogEntryType.Error, 0 );
                //Reject since we don't want to let them past this point without a correctly configured service.
                return new AuthenticationResult { Response = AuthenticationResponse.Reject };
            }

            passwordInfo pi = new passwordInfo
            {
                OriginalPwd = credential
            };

            // passwordInfo.ToString gives lengths and flags only. For example, "secret,12345678"
            // logs Original 15, UserPass 6, UserOTP 8, IsPassOTPCombo True.
            if ( Log.IsDebug )
                Log.LogEvent( ( "Processing auth request: " + pi.ToString() ), EventLogEntryType.Information, 9 );

            // One client is reused for the follow-up grant in the overload, so the Basic header
            // and forwarded IP go with every post of this request.
            HttpClient http = CreateClient( requestingIP );

            // The password field carries pi.UserPass, not the raw credential. So "secret,12345678"
            // sends "secret" and keeps the code for the OTP step.
            var body = new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "client_id", clientId },
                { "username", username },
                { "password", pi.UserPass }
            };

            HttpResponseMessage response = await http.PostAsync(
                WebAuthenticator.TargetResource,
                new FormUrlEncodedContent( body.AsEnumerable() )
            );

            if ( response.StatusCode == HttpStatusCode.OK )
            {
                Log.LogEvent( ( "Authenticated " + username ), EventLogEntryType.Information, 1 );
                return new AuthenticationResult() { Response = AuthenticationResponse.Accept };
            }

            // Only a 400 is expected to carry the verification body. Any other status is logged
            // here, but the response still goes on to the overload, which reads its body as JSON
            // as well.
            if ( response.StatusCode != HttpStatusCode.BadRequest )
            {
                await LogFailedResponse( response, username );
                // Something wrong.
            }

            return await Challenge( response, username, pi, clientId, http );
        }

        private static async Task LogFailedResponse( HttpResponseMessage response, string username )
        {
            Log.LogEvent( $"Failed to authenticate {username}. Status Code: {response.StatusCode}", EventLogEntryType.Warning, 1 );
            Log.LogEvent(
                "Verbose error from failed authentication: " + await response.Content.ReadAsStringAsync(),
                EventLogEntryType.Information,
                9);
        }

        /// <summary>
        /// Second stage after a non-200 password grant. The JSON body must have error and
        /// error_description keys, because the Dictionary indexer throws otherwise. A
        /// requires_verification error with any other description is rejected without logging.
        /// </summary>
        private static async Task<AuthenticationResult> Challenge( HttpResponseMessage response, string username, passwordInfo pi, string clientId, HttpClient http )
        {
            Dictionary<string, string> result = await response.Content.ReadAsAsync<Dictionary<string, string>>();

            string error = result["error"];
            string error_description = result["error_description"];

            if ( error != "requires_verification" )
            {
                await LogFailedResponse( response, username );
                return new AuthenticationResult { Response = AuthenticationResponse.Reject };
            }

            if ( error != "requires_verification" || error_description != "verification_options" )
            {
                return new AuthenticationResult { Response = AuthenticationResponse.Reject };
            }

            // error_uri does not hold a link here: it carries base64url-encoded JSON that becomes
            // VerificationOptions.
            byte[] decodedResult = FromBase64Url( result["error_uri"] );
            string decodedResultString = Encoding.UTF8.GetString( decodedResult );

            if ( Log.IsDebug )
            {
                Log.LogEvent( ( "Verification: " + decodedResultString ), EventLogEntryType.Information, 9 );
            }

            // Challenge:
            VerificationOptions o = JsonConvert.DeserializeObject<VerificationOptions>( decodedResultString );

            // Provider names are matched exactly, so a list such as ["sms"] sets neither flag and
            // the request is rejected below.
            bool pushPrimary = o.Providers.Any( p => p == "push" );
            bool otpPrimary = o.Providers.Any( p => p == "otp" );
            
            if (!pushPrimary && !otpPrimary)
            {
                Log.LogEvent(
                    $"Failed authentication. No usable providers found for user {username}. Status Code: {response.StatusCode}",
                    EventLogEntryType.Warning,
                    1);

                return new AuthenticationResult { Response = AuthenticationResponse.Reject };
            }

            // && binds tighter than ||, so OTP is tried when OTP is offered and the credential was
            // not a plain password, or whenever push is not offered. Traces: providers [push, otp]
            // with "secret,12345678" goes to TryOtp. [push, otp] with "secret" goes to TryPush.
            // [otp] with "secret" also goes to TryOtp, which finds no code and returns Challenge.
            if ( otpPrimary && !pi.IsPassOnly || !pushPrimary )
            {
                return await TryOtp( username, pi, clientId, o, http );
            }

            if ( pushPrimary )
            {
                return await TryPush( username, clientId, o, http );
            }

            return new AuthenticationResult { Response = AuthenticationResponse.Challenge, State = o.Context, UserName = username };
        }

        /// <summary>
        /// Posts a push grant with the context token and a timeout value of "60". A 200 accepts.
        /// Any other status turns into a Challenge carrying the token, so the caller can still
        /// answer with a code through ChallengeResponse.
        /// </summary>
        private static async Task<AuthenticationResult> TryPush( string username, string clientId, VerificationOptions options, HttpClient http )
        {
            var body = new Dictionary<string, string>
            {
                { "grant_type", "push" },
                { "client_id", clientId },
                { "context_token", options.Context },
                { "timeout", "60" }
            };

            var response = await http.PostAsync( WebAuthenticator.TargetResource, new FormUrlEncodedContent( body.AsEnumerable() ) );
            if ( response.StatusCode == HttpStatusCode.OK )
            {
                Log.LogEvent( ( "Authenticated " + username+ " with PUSH" ), EventLogEntryType.Information, 1 );
                return new AuthenticationResult { Response = AuthenticationResponse.Accept };
            }

            // If we fallthrough, just return the normal Challenge response for an otp attempt.
            return new AuthenticationResult() { Response = AuthenticationResponse.Challenge, State = options.Context, UserName = username };

        }

        /// <summary>
        /// Sends a code only when UserOTP is non-blank and is not a prefix of "otp". So
        /// "secret,otp", "secret,o" and "secret," return Challenge without posting. A rejected code
        /// also returns Challenge rather than Reject.
        /// </summary>
        private static async Task<AuthenticationResult> TryOtp( string username, passwordInfo pi, string clientId, VerificationOptions options, HttpClient http )
        {
            if ( !string.IsNullOrWhiteSpace( pi.UserOTP ) && !"otp".StartsWith( pi.UserOTP ) )
            {
                // try OTP
                if ( await TryOtp( pi.UserOTP, options, clientId, http ) )
                {
                    Log.LogEvent( ( "Authenticated " + username + " with OTP" ), EventLogEntryType.Information, 1 );
                    return new AuthenticationResult { Response = AuthenticationResponse.Accept };
                }
            }

            return new AuthenticationResult { Response = AuthenticationResponse.Challenge, State = options.Context, UserName = username };
        }


        /// <summary>
        /// Posts an otp grant and reports true only for a 200. It writes no log itself; callers log
        /// the success.
        /// </summary>
        private static async Task<bool> TryOtp( string otp, VerificationOptions options, string clientId, HttpClient http )
        {
            var body = new Dictionary<string, string>
            {
                { "grant_type", "otp" },
                { "client_id", clientId },
                { "context_token", options.Context },
                { "passcode", otp }
            };

            var response = await http.PostAsync( WebAuthenticator.TargetResource, new FormUrlEncodedContent( body.AsEnumerable() ) );
            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Finishes a Challenge. The credential is the code, and state is the context token from
        /// the earlier result's State. Wrapping it in VerificationOptions only reuses the TryOtp
        /// overload. A non-200 returns Challenge with the same state, so the caller can try again.
        /// </summary>
        internal static async Task<AuthenticationResult> ChallengeResponse( string username, string credential, string state, string requestingIP )
        {
            if ( string.IsNullOrWhiteSpace( username ) )
                throw new ArgumentException( "Invalid username format." );

            if ( string.IsNullOrWhiteSpace( credential ) )
                throw new ArgumentException( "Invalid password format." );

            string clientId = Settings.GetClientID();

            if ( String.IsNullOrWhiteSpace( clientId ) )
            {
                Log.LogEvent( "Invalid client id defined!", EventLogEntryType.Error, 0 );
                //Reject since we don't want to let them past this point without a correctly configured service.
                return new AuthenticationResult { Response = AuthenticationResponse.Reject };
            }

            HttpClient http = CreateClient( requestingIP );

            if ( await TryOtp( credential,  new VerificationOptions() {Context = state }, clientId, http ) )
            {
                Log.LogEvent( ( "Authenticated " + username + " with OTP" ), EventLogEntryType.Information, 1 );
                return new AuthenticationResult { Response = AuthenticationResponse.Accept };
            }

            return new AuthenticationResult { Response = AuthenticationResponse.Challenge, State = state, UserName = username };
        }

        /// <summary>
        /// Older bool-only path. Unlike Challenge, it cannot return a prompt, so an OTP-only user
        /// without a code in the password fails outright.
        /// </summary>
        [Obsolete]
        public static async Task<bool> Authenticate( string username, string password, string requestingIP )
        {
            bool authN = false;

            if ( String.IsNullOrWhiteSpace( username ) )
                throw new ArgumentException( "Invalid username format." );

            if ( String.IsNullOrWhiteSpace( password ) )
                throw new ArgumentException( "Invalid password format." );

            string clientId = Settings.GetClientID();

            if ( String.IsNullOrWhiteSpace( clientId ) )
            {
                Log.LogEvent( "Invalid client id defined!", EventLogEntryType.Error, 0 );
                return false;
            }

            HttpClient http = CreateClient( requestingIP );

            passwordInfo pi = new passwordInfo() { OriginalPwd = password };

            if ( Log.IsDebug )
                Log.LogEvent( ( "Processing auth request: " + pi.ToString() ), EventLogEntryType.Information, 9 );

            var body = new Dictionary<string, string>
                       {
                           { "grant_type", "password" },
                           { "client_id", clientId },
                           { "username", username },
                           { "password", pi.UserPass }
                       };

            FormUrlEncodedContent req = new FormUrlEncodedContent( body.AsEnumerable() );
            HttpResponseMessage response = await http.PostAsync( TargetResource, req );
            if ( response.StatusCode == HttpStatusCode.OK )
            {
                Log.LogEvent( ( "Authenticated " + username ), EventLogEntryType.Information, 1 );
                authN = true;
            }
            else
            {
                // The catch turns anything thrown in HandleVerificationAsync into a logged false
                // instead of letting it escape. That covers missing JSON keys, bad base64url and
                // JSON that cannot be deserialized.
                try
                {
                    authN = await HandleVerificationAsync( username, pi, clientId, response, http, TargetResource );
                }
                catch( Exception e )
                {
                    Log.LogEvent( ( "Failed to authenticate " + username + ". Status Code: " + response.StatusCode.ToString() ), EventLogEntryType.Warning, 1 );
                    Log.LogEvent( ( "Verbose error: Failed to process response error object" + e.Message ), EventLogEntryType.Information, 9 );
                    Log.Exception( e );
                    authN = false;
                }
            }
            
            return authN;
        }

        private static HttpClient CreateClient( string requestingIP )
        {
            // Lowering the realm before the Replace calls lets an upper-case scheme be stripped
            // too, so only AllowsInsecureTransport decides the scheme.
            string homeRealm = Settings.GetTenantHomeRealm().ToLower();

            if ( !string.IsNullOrWhiteSpace( homeRealm ) )
            {
                homeRealm = homeRealm.Replace( "https://", "" ).Replace( "http://", "" );
            }
            else
            {
                Log.LogEvent( "Invalid home realm defined!", EventLogEntryType.Error, 0 );
            }

            string protocol = "https://";
            if ( Settings.AllowsInsecureTransport() )
            {
                protocol = "http://";
            }

            string port = Settings.GetMyPasslyPort();

            // A port setting of exactly "443" is left out of the address; any other value is
            // appended after a colon, whichever scheme was chosen.
            HttpClient http =
                new HttpClient
                {
                    BaseAddress = new Uri( protocol + homeRealm + ( port.Equals("443") ? "" : ":" + port ) )
                };

            // Standard HTTP Basic credentials: base64 of the UTF-8 text clientId, colon, decrypted
            // shared secret, sent on every request from this client.
            string authValue = 
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes( Settings.GetClientID() + ":" + Settings.GetDecryptedSharedSecret() )
                );

            http.DefaultRequestHeaders.Add("Authorization", "Basic " + authValue);
            // The forwarded-for header is added only when an IP was given, so an empty or null
            // requestingIP sends no such header.
            if ( !String.IsNullOrEmpty( requestingIP ) ) http.DefaultRequestHeaders.Add( "X-Forwarded-For", requestingIP );
            return http;
        }

        /// <summary>
        /// Does the same parsing as the Challenge overload but must pick one grant. It uses otp
        /// when OTP is offered and the credential is a password plus an 8-character numeric code.
        /// It uses push when push is offered and that code is absent. Otherwise it has no body and
        /// returns false. It is true only for a 200 on the verification post.
        /// </summary>
        private static async Task<bool> HandleVerificationAsync( string username, passwordInfo pi, string clientId, HttpResponseMessage response, HttpClient http, string targetResource )
        {
            bool authN = false;

            if ( response.StatusCode != HttpStatusCode.BadRequest )
            {
                Log.LogEvent( ( "Failed to authenticate " + username + ". Status Code: " + response.StatusCode.ToString() ), EventLogEntryType.Warning, 1 );
                string content = await response.Content.ReadAsStringAsync();
                Log.LogEvent( ( "Verbose error from failed authentication: " + content ), EventLogEntryType.Information, 9 );
                // Something wrong.
                return false;
            }

            // Challenged
            Dictionary<string, string> result = await response.Content.ReadAsAsync<Dictionary<string, string>>();

            string error = result["error"];
            string error_description = result["error_description"];

            if ( error != "requires_verification" )
            {
                Log.LogEvent( ( "Failed to authenticate " + username + ". Status Code: " + response.StatusCode.ToString() ), EventLogEntryType.Warning, 1 );
                string content = await response.Content.ReadAsStringAsync();
                Log.LogEvent( ( "Verbose error from failed authentication: " + content ), EventLogEntryType.Information, 9 );
                // Something wrong.
                return false;
            }

            if ( error == "requires_verification" && error_description == "verification_options" )
            {
                // Challenge:
                byte[] decodedResult = FromBase64Url( result["error_uri"] );
                string decodedResultString = Encoding.UTF8.GetString( decodedResult );

                if ( Log.IsDebug ) Log.LogEvent( ( "Verification: " + decodedResultString ), EventLogEntryType.Information, 9 );

                VerificationOptions o = Newtonsoft.Json.JsonConvert.DeserializeObject<VerificationOptions>( decodedResultString );

                bool otpPrimary = false;
                bool pushPrimary = false;

                foreach ( string p in o.Providers )
                {
                    if ( p == "otp" ) { otpPrimary = true; }
                    if ( p == "push" ) { pushPrimary = true; }
                }

                if ( !pushPrimary && !otpPrimary )
                {
                    Log.LogEvent( ( "Failed authentication. No usable providers found for user " + username + ". Status Code: " + response.StatusCode.ToString() ), EventLogEntryType.Warning, 1 );
                    return false;
                }

                Dictionary<string, string> vfyBody = null;

                // IsPassOTPCombo is true only for an 8-character suffix that parses as decimal. So
                // "secret,123456" never takes this branch and falls to push if push is offered.
                bool tryOtpConcat = otpPrimary && pi.IsPassOTPCombo;

                if ( tryOtpConcat )
                {
                    vfyBody = new Dictionary<string, string>()
                    {
                        { "grant_type", "otp" },
                        { "client_id", clientId },
                        { "context_token", o.Context },
                        { "passcode", pi.UserOTP }
                    };
                }

                // Push is skipped whenever the otp body was built, so at most one verification
                // grant is posted.
                if ( pushPrimary && !tryOtpConcat )
                {
                    vfyBody = new Dictionary<string, string>()
                              {
                                  { "grant_type", "push" },
                                  { "client_id", clientId },
                                  { "context_token", o.Context },
                                  { "timeout", "60" }
                              };
                }

                // Reached when only OTP is offered and the credential had no usable code, for
                // example "secret" with providers [otp].
                if ( vfyBody == null )
                {
                    authN = false;
                    Log.LogEvent( ( "Invalid password format. OTP is not present or is incorrectly formatted and is required." ), EventLogEntryType.Error, 0 );
                    return authN;
                }

                HttpResponseMessage verifyResponse = await http.PostAsync( targetResource, new FormUrlEncodedContent( vfyBody.AsEnumerable() ) );
                if ( verifyResponse.StatusCode == HttpStatusCode.OK )
                {
                    Log.LogEvent( ( "Authenticated " + username ), EventLogEntryType.Information, 1 );
                    authN = true;
                }
                else
                {
                    Log.LogEvent( ( "Failed authentication for user " + username + ". Status Code: " + verifyResponse.StatusCode.ToString() ), EventLogEntryType.Warning, 1 );
                    string content = await verifyResponse.Content.ReadAsStringAsync();
                    Log.LogEvent( ( "Verbose error from failed authentication: " + content ), EventLogEntryType.Information, 9 );
                    authN = false;
                }
            }

            return authN;
        }

        /// <summary>
        /// Decodes base64url by restoring padding and the standard alphabet. Padding fills the
        /// length up to a multiple of 4: 22 characters gives 22 % 4 = 2, so two '=' make 24. A
        /// length already divisible by 4 gets none.
        /// </summary>
        private static byte[] FromBase64Url( string base64ForUrlInput )
        {
            int padding = base64ForUrlInput.Length % 4 == 0 ? 0 : 4 - ( base64ForUrlInput.Length % 4 );

            StringBuilder result = new StringBuilder( base64ForUrlInput, base64ForUrlInput.Length + padding );
            result.Append( String.Empty.PadRight( padding, '=' ) );

            // Fix up the base64url variation
            result.Replace( '-', '+' ); // 62nd char of encoding
            result.Replace( '_', '/' ); // 63rd char of encoding

            return Convert.FromBase64String( result.ToString() );
        }

        /// <summary>
        /// Shape of the decoded verification JSON. Context is the token every follow-up grant sends
        /// as context_token. Providers lists the verification methods, which are compared against
        /// "otp" and "push".
        /// </summary>
        public class VerificationOptions
        {
            public string Context { get; set; }
            public IEnumerable<string> Providers { get; set; }
        }
    }
}
