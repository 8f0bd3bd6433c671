/*
 * Runs as an Xrm plug-in that emails each contact listed on a contact listing record a portal
 * set-password link. Execute reads the record id from the output parameters and loads the
 * comma-separated contact ids. It then picks a framework string from product records and finds the
 * portal address and an optional email template. For each contact it builds a token with
 * generateToken, stores the token and a link on the contact, rereads the contact and sends the
 * email inline or from the template. generateToken serializes a UserVerification carrying a random
 * string from getRandomString, and EncryptString returns that JSON as Base64 AES ciphertext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xrm.Sdk;
using System.Security.Cryptography;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using System.Text;
using Microsoft.Crm.Sdk.Messages;

namespace PortalPlugin
{
    /// <summary>
    /// Portal Plugin.
    /// </summary>    
    public class PortalPlugin : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                // A service fault or any other exception raised in this block is rethrown as
                // InvalidPluginExecutionException by the handlers at the end.
                try
                {
                    // Obtain the organization service reference which you will need for
                    // web service calls.
                    IOrganizationServiceFactory serviceFactory =
                        (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service runs as the calling user (context.UserId), so every retrieve,
                    // update, create and send below is limited by that user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    // Plug-in business logic goes here.  
                    Console.WriteLine("Salesorder");
                    #region Declaration
                    Guid contactId;
                    #endregion
                    try
                    {
                        // Output parameters are filled only after the core operation, so this read
                        // depends on a post-operation registration. A missing or malformed id is
                        // traced and rethrown as a plug-in exception.
                        contactId = new Guid(context.OutputParameters["id"].ToString());

                    }
                    catch (Exception e)
                    {
                        tracingService.Trace("getting contact process: {0}", e.ToString());
                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", e.Message), e);
                    }
                    // The id is used as the key of a new_contactlisting record. Null columns are
                    // not returned by Retrieve, so the indexer on the next line throws if the list
                    // column is empty.
                    var contactListing = service.Retrieve("new_contactlisting", contactId, new ColumnSet("new_listofselectedcontacts", "new_contactlistingid"));
                    var selectedContactList = contactListing.Attributes["new_listofselectedcontacts"];
                    // A stored value such as "g1,g2," splits into three entries, "g1", "g2" and a
                    // final empty one.
                    var Splitdata = selectedContactList.ToString().Split(',');
                    // Stays empty when no product value contains "customer-portal-".
                    string framework = "";
                    if (Splitdata.Length > 0)
                    {
                        // Fetches every new_briritiadata record whose new_product is set. No
                        // ordering is given, so the first match in the returned order decides the
                        // framework.
                        var queryExpressionChkProductLic = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "new_briritiadata",
                            ColumnSet = new ColumnSet("new_product"),
                            Criteria =
                        {
                            Filters =
                            {
                                new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression("new_product", ConditionOperator.NotNull)
                                    }
                                }
                            }
                        }
                        };
                        EntityCollection chkProductResult = service.RetrieveMultiple(queryExpressionChkProductLic);
                        if (chkProductResult.Entities.Count > 0)
                        {
                            if (chkProductResult.Entities.Count > 0)
                            {
                                foreach (var item in chkProductResult.Entities)
                                {
                                    // Lowercasing first makes the match case-insensitive.
                                    if (Convert.ToString(item.Attributes["new_product"]).ToLower().Contains("customer-portal-"))
                                    {
                                        // For example, "DynamicCRM-Customer-Portal-Basic" becomes
                                        // "dynamiccrm-customer-portal-basic", and removing the
                                        // prefix leaves "basic".
                                        framework = Convert.ToString(item.Attributes["new_product"]).ToLower().Replace("dynamiccrm-customer-portal-", "").Trim();
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Remains Guid.Empty unless a template is found; Guid.Empty later selects the
                    // inline-body email path.
                    Guid parentTempId = Guid.Empty;
                    #region Get portalURl
                    QueryExpression portalURL = new QueryExpression();
                    portalURL.EntityName = "new_portalurl";
                    portalURL.ColumnSet = new ColumnSet("new_name", "cp_signupbycrmorparenttemplate");
                    portalURL.Criteria = new FilterExpression();
                    // No condition is set, so all portal URL records come back and only the first
                    // one is used.
                    var initEmailTempForSignUpCollection = service.RetrieveMultiple(portalURL).Entities;
                    string portalAddress = string.Empty;
                    if (initEmailTempForSignUpCollection.Count > 0)
                    {
                        portalAddress = initEmailTempForSignUpCollection[0].Attributes["new_name"].ToString();
                        if (initEmailTempForSignUpCollection[0].Contains("cp_signupbycrmorparenttemplate"))
                        {
                            // A template id set on the portal URL record takes precedence; the
                            // title lookup below runs only when it is absent.
                            parentTempId = Guid.Parse(initEmailTempForSignUpCollection[0].Attributes["cp_signupbycrmorparenttemplate"].ToString());
                        }

                    }
                    if (parentTempId == Guid.Empty)
                    {
                        QueryExpression templateForSignUp = new QueryExpression();
                        templateForSignUp.EntityName = "template";
                        templateForSignUp.ColumnSet = new ColumnSet("templateid", "templatetypecode", "title");
                        templateForSignUp.Criteria = new FilterExpression();
                        // Falls back to a template matched by this exact title, taking the first
                        // result.
                        templateForSignUp.Criteria.AddCondition("title", ConditionOperator.Equal, "Torvilia Customer Portal Sign-Up By CRM/Parent Template");
                        EntityCollection templateforSignUpColl = service.RetrieveMultiple(templateForSignUp);
                        if (templateforSignUpColl.Entities.Count > 0)
                        {
                            parentTempId = Guid.Parse(templateforSignUpColl[0].Attributes["templateid"].ToString());
                        }
                    }

                    #endregion

                    #region getSendUserFullName                    

                    var queryExpression = new QueryExpression
                    {
                        Distinct = true,
                        EntityName = "systemuser",
                        ColumnSet = new ColumnSet("fullname"),
                        Criteria =
                        {
                            Filters =
                            {
                                new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression("systemuserid", ConditionOperator.Equal,context.UserId)
                                    }
                                }
                            }
                        }
                    };
                    EntityCollection userResult = service.RetrieveMultiple(queryExpression);
                    #endregion
                    // The loop stops one entry short of the split length. For "g1,g2," the length
                    // is 3, so i takes 0 and 1 and the trailing empty entry is never parsed.
                    for (var i = 0; i < Splitdata.Length - 1; i++)
                    {
                        string ContactId = Splitdata[i];
                        string username = string.Empty;
                        string password = string.Empty;
                        string passwordtext = string.Empty;
                        string verificationURL = string.Empty;
                        Guid fromUser = context.UserId;
                        // Guid.Parse throws FormatException for an entry that is not a GUID, which
                        // the outer handler traces and rethrows, ending the loop for the remaining
                        // contacts.
                        Guid toUser = Guid.Parse(ContactId);
                        var fromemailparty = new Entity[] { new Entity("activityparty") };
                        fromemailparty[0]["partyid"] = new EntityReference("systemuser", fromUser);
                        var toemailparty = new Entity[] { new Entity("activityparty") };
                        toemailparty[0]["partyid"] = new EntityReference("contact", toUser);

                        // generateToken copies only ContactId and IsSignUp from this object into
                        // the encrypted payload.
                        TokenData tokenData = new TokenData();
                        tokenData.ContactId = toUser.ToString();
                        tokenData.Framework = framework;
                        tokenData.IsSignUp = true;
                        // Each call draws a new random string, so two contacts, or two runs for
                        // the same contact, never get the same plaintext payload.
                        verificationURL = generateToken(tokenData);


                        #region Setting token in Contact
                        // Saves the token and resets new_ispasswordchanged to false before the
                        // email is built.
                        var contact = service.Retrieve("contact", toUser, new ColumnSet("new_ispasswordchanged", "new_forgotpasswordtoken", "new_portalurl"));
                        contact.Attributes["new_ispasswordchanged"] = false;
                        contact.Attributes["new_forgotpasswordtoken"] = verificationURL;
                        // The link is portalAddress followed by "?scp_setpwd_token=" and the
                        // token, wrapped in an anchor whose text is "here".
                        contact.Attributes["new_portalurl"] = "<a target='_blank' href='" + portalAddress + "?scp_setpwd_token=" + verificationURL + "'>here</a>";
                        service.Update(contact);
                        #endregion

                        // Rereading after the update makes portalUrl hold the link just written;
                        // reading first would put the previous link into the email.
                        var contactrec = service.Retrieve("contact", toUser, new ColumnSet("firstname", "lastname", "new_username", "new_portalurl"));

                        string fullname = string.Empty;
                        string portalUrl = string.Empty;
                        // Both branches expect lastname on the record. With firstname "Ann" and
                        // lastname "Lee" the result is "Ann Lee", and without firstname it is just
                        // "Lee".
                        if (contactrec.Attributes.Contains("firstname"))
                        {
                            fullname = contactrec.Attributes["firstname"] + " " + contactrec.Attributes["lastname"];
                        }
                        else
                        {
                            fullname = contactrec.Attributes["lastname"].ToString();
                        }
                        // username stays empty when the contact has no new_username.
                        if (contactrec.Attributes.Contains("new_username"))
                        {
                            username = contactrec.Attributes["new_username"].ToString();
                        }
                        if (contactrec.Attributes.Contains("new_portalurl"))
                        {
                            portalUrl = contactrec.Attributes["new_portalurl"].ToString();
                        }

                        // The activity parties set the sender to the calling user and the
                        // recipient to the contact.
                        var sendEmail = new Entity("email");
                        sendEmail.LogicalName = "email";
                        sendEmail["subject"] = "Portal Credentials";
                        sendEmail["to"] = toemailparty;
                        sendEmail["from"] = fromemailparty;
                        sendEmail["actualdurationminutes"] = 1;
                        // Without a template the HTML body is built here, the email record is
                        // created, and SendEmailRequest with IssueSend true sends it.
                        if (parentTempId == Guid.Empty)
                        {
                            sendEmail["description"] = "<h3> Hi  " + fullname + ",</h3><br/>Welcome to the Customer Portal.<br/>Here are your account details:<br/>Username : " + username + "<br/>Set Password: Set your password by clicking on this link: " + portalUrl;

                            var sendEmailId = service.Create(sendEmail);
                            SendEmailRequest sendEmailreq = new SendEmailRequest
                            {
                                EmailId = sendEmailId,
                                IssueSend = true,
                                TrackingToken = ""
                            };
                            service.Execute(sendEmailreq);
                        }
                        else
                        {
                            // SendEmailFromTemplateRequest creates and sends the email in one call
                            // from the template, with the contact as the regarding record.
                            SendEmailFromTemplateRequest sendEmrequest = new SendEmailFromTemplateRequest
                            {
                                Target = sendEmail,

                                TemplateId = parentTempId,

                                // The regarding Id is optional for Email templates.
                                RegardingId = toUser,

                                // The regarding type is optional for Email templates.
                                RegardingType = "contact"
                            };
                            service.Execute(sendEmrequest);
                            Entity contactUpdate = service.Retrieve("contact", toUser, new ColumnSet("new_password"));
                            contactUpdate["new_password"] = password;
                            service.Update(contactUpdate);

                        }
                    }

                }

                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Platform service faults get a fixed message, and the original fault is kept
                    // as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in the FollupupPlugin plug-in.", ex);
                }

                catch (Exception ex)
                {
                    // Tracing first puts the full exception text in the plug-in trace log before
                    // the message is shortened for the user.
                    tracingService.Trace("sending email process: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
        /// <summary>
        /// Creates and Encrypts Token
        /// </summary>
        /// <param name="tokenData">TokenData</param>
        /// <returns></returns>
        public string generateToken(TokenData tokenData)
        {
            // The payload carries the contact id, the sign-up flag and a fresh random string, so
            // the encrypted token differs on every call.
            string randomString = getRandomString();
            UserVerification userVerification = new UserVerification()
            {
                ContactId = tokenData.ContactId,
                RandomString = randomString,
                IsSignUp = tokenData.IsSignUp
            };
            // DataContractJsonSerializer writes UTF-8 JSON into the memory stream.
            MemoryStream mStream = new MemoryStream();
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UserVerification));
            serializer.WriteObject(mStream, userVerification);
            // Writing leaves the position at the end of the stream. Without this reset ReadToEnd
            // would return an empty string, and an empty plaintext would be encrypted.
            mStream.Position = 0;
            StreamReader sr = new StreamReader(mStream);
            string content = sr.ReadToEnd();
            return EncryptString(content);
        }
        /// <summary>
        /// Create Random string for token
        /// </summary>
        /// <returns></returns>
        private string getRandomString()
        {
            // There are 36 characters, so each random byte selects one by its remainder mod 36;
            // for example, byte 200 gives 200 % 36 = 20, which is 'U'.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            byte[] randomBytes = new byte[12];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // Twelve bytes yield a twelve-character string drawn from uppercase letters and
            // digits.
            return new string(randomBytes.Select(b => chars[b % chars.Length]).ToArray());
        }
        /// <summary>
        /// Encrypts string
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public  string EncryptString(string plainText)
        {
            Dictionary<string, string> responseData = new Dictionary<string, string>();
            string pass = "<ENCRYPTION_PASSPHRASE>";

            SHA256 sha = SHA256.Create();
            // SHA-256 of the passphrase yields 32 bytes, which makes this an AES-256 key.
            byte[] key = sha.ComputeHash(Encoding.ASCII.GetBytes(pass));
            byte[] iv = new byte[16];
            Aes aes = Aes.Create();
            // CBC mode with the default PKCS7 padding; the 16-byte IV matches the AES block size.
            aes.Mode = CipherMode.CBC;
            aes.Key = key;
            aes.IV = iv;
            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform aesEncryptor = aes.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aesEncryptor, CryptoStreamMode.Write);
            // The JSON holds only ASCII characters (GUID text, letters, digits, punctuation), so
            // ASCII encoding loses nothing.
            byte[] plainBytes = Encoding.ASCII.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // FlushFinalBlock writes the padded last block. For a 100-byte plaintext the cipher is
            // 112 bytes; without the flush the last block would be missing from ToArray.
            cryptoStream.FlushFinalBlock();
            byte[] cipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            // 112 cipher bytes become 152 Base64 characters, since each 3 bytes map to 4
            // characters with the final group padded.
            string cipherText = Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);
            return cipherText;
        }
    }
}
