/*
 * Sends a configured email about an object through the vault's custom notification call and can
 * record the outcome in an optional boolean property. Validate reports setup problems as findings,
 * and Calculate repeats the essential checks before sending. Recipients, subject and body are
 * expanded from placeholders on the object, and the To field is split on semicolons into
 * addresses. A missing To field or any failure while sending stores false, and a successful send
 * stores true.
 */
using System;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    // Sends email to the people that have been configured on the settings.
    [JsonObject(MemberSerialization.OptIn)]
    public class SendEmail : Calculation
    {
        /// <summary>Error text for the cloud send-permission setting</summary>
        private const string SendEmailNotAllowedError = "The setting \"Allow e-mail sending\" needs to be set to true (by a system admin)";

        /// <summary>
        /// The whole email configuration is one serialized member; it may be null, which both
        /// Validate and Calculate check.
        /// </summary>
        [JsonProperty("Email")]
        private readonly SendEmailCalculationConfig email;

        public SendEmail(CommonCalculationSettings calculationSettings, SendEmailCalculationConfig email) : base(calculationSettings)
        {
            this.email = email;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (email == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Send Email", "Email configuration is not set up.");
                yield break;
            }

            // In cloud vaults, sending emails needs to be allowed by a system
            // administrator.
            if (!email.AllowEmailSending)
                yield return new ValidationFinding(ValidationFindingType.Error, "Cloud", SendEmailNotAllowedError);

            // The status property is optional, but when it is set it must be boolean because
            // Calculate writes true or false into it.
            if (CalculatedProperty.SetValueTo != null)
            {
                PropertyDef propertyDef = PropertyDefCache.GetPropertyDef((int)CalculatedProperty.SetValueTo);

                if (propertyDef.DataType != MFDataType.MFDatatypeBoolean)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value have to be boolean or empty.");
                    yield break;
                }
            }

            // A missing receiver is an error, while a missing subject or body below is only a
            // warning, so those checks do not stop validation.
            if (CalculatedProperty.Email == null || CalculatedProperty.Email.To == null || CalculatedProperty.Email.To == "")
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "email.To", "Receiver for email cannot be empty.");
            }

            if (CalculatedProperty.Email == null || CalculatedProperty.Email.Subject == null || CalculatedProperty.Email.Subject == "")
            {
                yield return new ValidationFinding(ValidationFindingType.Warn, "email.Subject", "Email does not have subject.");
            }

            if (CalculatedProperty.Email == null || CalculatedProperty.Email.Body == null || CalculatedProperty.Email.Body == "")
            {
                yield return new ValidationFinding(ValidationFindingType.Warn, "email.Body", "Email does not have body.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            // Without a configuration nothing runs and the status property is left unchanged.
            if (obj == null || email == null)
            {
                Logger.Error($"Email configuration is missing.");
                return;
            }

            if (!email.AllowEmailSending)
            {
                Logger.Error($"{SendEmailNotAllowedError}");
                return;
            }

            // Email receiver cannot be empty
            if (email.To == null || email.To == "")
            {
                // Records the failed attempt in the status property before returning.
                if (SetValueTo != null)
                {
                    obj.SetProperty(SetValueTo, MFDataType.MFDatatypeBoolean, false);
                }
                Logger.Error($"Email cannot be created. To-field cannot be empty.");
                return;
            }

            try
            {
                var strings = new Strings();
                foreach (var e in obj.ExpandPlaceholderText(email.To, false, false).Split(';').ToList())
                {
                    if (e != "")
                        strings.Add(-1, e);
                }

                var subjectString = obj.ExpandPlaceholderText(email.Subject, true, false);
                var bodyString = obj.ExpandPlaceholderText(email.Body, true, false);

                // An empty user ID collection is passed, so the recipients come only from the
                // address strings.
                obj.Vault.NotificationOperations.SendCustomNotification(new UserOrUserGroupIDs(), false, strings, true, subjectString, bodyString);

                if (SetValueTo != null)
                {
                    // True is written only after the send call returned without throwing.
                    obj.SetProperty(SetValueTo, MFDataType.MFDatatypeBoolean, true);
                }
            }
            catch (Exception e)
            {
                // Any exception from expansion or sending is logged, and the status property is
                // set to false.
                Logger.Error(e, $"Email cannot be send.");

                // Mark the property as attempted-and-failed.
                if (SetValueTo != null)
                {
                    obj.SetProperty(SetValueTo, MFDataType.MFDatatypeBoolean, false);
                }
            }
        }
    }
}
