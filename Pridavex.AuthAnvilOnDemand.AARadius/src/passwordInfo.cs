using System;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// Splits a credential of the form "password,code". Only setting OrignalPwd recomputes the
    /// parts and flags; the other setters just store values.
    /// </summary>
    internal class passwordInfo
    {

        private string op  = string.Empty;
        private string up  = string.Empty;
        private string uotp= string.Empty;

        private bool   potpc = false;
        private bool   po = false;


        /// <summary>
        /// Reports only lengths and flags, never the password or code.
        /// </summary>
        public override string ToString()
        {
            int oplen = OrignalPwd?.Length ?? 0;
            int uplen = UserPass?.Length ?? 0;
            int otplen = UserOTP?.Length ?? 0;

            return $"Original: {oplen}; UserPass: {uplen}; UserOTP: {otplen}; IsPassOTPCombo: {IsPassOTPCombo}; IsPassOnly: {IsPassOnly}";
        }

        public string OrignalPwd
        {
            get { return op; }
            set
            {
                op = value;
                try
                {
                    // Splits at the last comma so commas inside the password survive. For example,
                    // "a,b,12345678" gives "a,b" and "12345678".
                    if ( op.Contains( "," ) )
                    {
                        int indexOfDelim = op.LastIndexOf( ',' );
                        UserPass = op.Substring( 0, indexOfDelim );
                        UserOTP = op.Substring( ( indexOfDelim + 1 ), ( op.Length - ( indexOfDelim + 1 ) ) );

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
                            // decimal.TryParse also accepts a sign, a decimal point and
                            // surrounding spaces under the current culture, so "-1234567" also
                            // counts as a code.
                            if ( !decimal.TryParse( UserOTP, out result ) )
                            {
                                //Failed at parse, comma is in the pw.
                                UserPass = op;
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
                            UserPass = op;
                            IsPassOnly = true;
                            IsPassOTPCombo = false;
                        }


                    }
                    else
                    {
                        UserPass = op;
                        IsPassOnly = true;
                        IsPassOTPCombo = false;
                    }
                }
                catch
                {
                    // On any exception, such as a null value, the whole input becomes the
                    // password.
                    UserPass = op;
                    IsPassOnly = true;
                    IsPassOTPCombo = false;
                }
            }
        }

        public string UserPass
        {
            get { return up; }
            set { up = value; }
        }

        public string UserOTP
        {
            get { return uotp; }
            set { uotp = value; }
        }

        public bool IsPassOTPCombo
        {
            get { return potpc; }
            set { potpc = value; }
        }

        public bool IsPassOnly
        {
            get { return po; }
            set { po = value; }
        }
    }
}
