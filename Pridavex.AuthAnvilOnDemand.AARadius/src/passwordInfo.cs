/*
 * Holds one credential split into a password part and a one-time code part, plus two flags that
 * tell callers which shape was found. WebAuthenticator sends UserPass as the password and UserOTP
 * as a passcode. It reads IsPassOnly and IsPassOTPCombo to choose between OTP and push.
 */
using System;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// Splits a credential of the form "password,code". Only setting OriginalPwd recomputes the
    /// parts and flags; the other setters just store values.
    /// </summary>
    internal class passwordInfo
    {

        private string originalPwd = string.Empty;
        private string userPass = string.Empty;
        private string userOTP = string.Empty;

        /// <summary>
        /// Both false means a prompt was asked for, or OriginalPwd was never set. IsPassOnly means
        /// no usable code. IsPassOTPCombo means an 8-character numeric suffix.
        /// </summary>
        private bool isPassOTPCombo = false;
        private bool isPassOnly = false;


        /// <summary>
        /// Reports lengths and flags only, so the debug log in WebAuthenticator shows no credential
        /// text.
        /// </summary>
        public override string ToString()
        {
            int oplen = OriginalPwd?.Length ?? 0;
            int uplen = UserPass?.Length ?? 0;
            int otplen = UserOTP?.Length ?? 0;

            return $"Original: {oplen}; UserPass: {uplen}; UserOTP: {otplen}; IsPassOTPCombo: {IsPassOTPCombo}; IsPassOnly: {IsPassOnly}";
        }

        public string OriginalPwd
        {
            get { return originalPwd; }
            set
            {
                originalPwd = value;
                try
                {
                    if ( originalPwd.Contains( "," ) )
                    {
                        // The last comma splits, so earlier commas stay in the password:
                        // "a,b,12345678" gives UserPass "a,b" and UserOTP "12345678".
                        int indexOfDelim = originalPwd.LastIndexOf( ',' );
                        UserPass = originalPwd.Substring( 0, indexOfDelim );
                        UserOTP = originalPwd.Substring( ( indexOfDelim + 1 ), ( originalPwd.Length - ( indexOfDelim + 1 ) ) );

                        // A suffix that is empty or a prefix of "otp" ("o", "ot", "otp") asks for
                        // a prompt. The suffix is dropped from the password, and IsPassOnly and
                        // IsPassOTPCombo become false.
                        if ( "otp".StartsWith( UserOTP ) )
                        {
                            IsPassOnly = false;
                            IsPassOTPCombo = false;
                        }
                        else if ( UserOTP.Length == 8 )
                        {
                            decimal result = 0;
                            if ( !decimal.TryParse( UserOTP, out result ) )
                            {
                                //Failed at parse, comma is in the pw.
                                UserPass = originalPwd;
                                IsPassOTPCombo = false;
                                IsPassOnly = true;
                            }
                            else
                            {
                                IsPassOTPCombo = true;
                                IsPassOnly = false;
                            }
                        }
                        else
                        {
                            //Not 8 digits, so probably comma is in the pw.
                            UserPass = originalPwd;
                            // UserOTP is not cleared in these fallbacks: "pa,ss" ends with
                            // UserPass "pa,ss", UserOTP "ss" and IsPassOnly true.
                            IsPassOnly = true;
                            IsPassOTPCombo = false;
                        }


                    }
                    else
                    {
                        UserPass = originalPwd;
                        IsPassOnly = true;
                        IsPassOTPCombo = false;
                    }
                }
                catch
                {
                    // This fallback also covers a null value, whose Contains call throws. UserPass
                    // becomes null and IsPassOnly true.
                    UserPass = originalPwd;
                    IsPassOnly = true;
                    IsPassOTPCombo = false;
                }
            }
        }

        public string UserPass
        {
            get { return userPass; }
            set { userPass = value; }
        }

        public string UserOTP
        {
            get { return userOTP; }
            set { userOTP = value; }
        }

        public bool IsPassOTPCombo
        {
            get { return isPassOTPCombo; }
            set { isPassOTPCombo = value; }
        }

        public bool IsPassOnly
        {
            get { return isPassOnly; }
            set { isPassOnly = value; }
        }
    }
}
