/*
 * Runs as a plug-in on a request whose Target entity carries new_contactlistingid, and sends
 * portal sign-up credentials to each contact id stored on that listing. Execute first resolves
 * values shared by all contacts: a framework suffix taken from new_briritiadata products, the
 * portal address and optional template id from the first new_portalurl record, and, failing that,
 * a template looked up by title. For each contact, generateToken serializes a UserVerification
 * with a fresh random string to JSON, and EncryptString turns that JSON into Base64 AES
 * ciphertext. The token and a link built from it are written to the contact, and the contact is
 * then read back so the email uses the stored link. The email goes out as a plain HTML body when
 * no template id was found, and from the template otherwise; failures are traced and rethrown as
 * InvalidPluginExecutionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Crm.Sdk.Messages;

namespace PortalPlugin
{
    /// <summary>
    /// For each contact selected in a contact listing, generates a set-password token, stores the portal link on the contact and emails the portal credentials.
    /// </summary>
    public class PortalPluginUpdate : IPlugin
    {
        /// <summary>
        /// Execute method - for each contact selected in the contact listing, generates a set-password token and sends the portal credentials by email.
        /// </summary>
        /// <param name="serviceProvider">service provider is used to retrieve various services.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            //// Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Only a request with an Entity Target is handled; any other request returns without
            // doing anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service runs as the calling user, so every retrieve, update and send below
                // uses that user's privileges, and the same id becomes the email sender.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                /////// The InputParameters collection contains all the data passed in the message request.
                Entity entity = (Entity)context.InputParameters["Target"];
                try
                {
                    Console.WriteLine("Salesorder");
                    Guid contactlistingid;
                    try
                    {
                        // The indexer throws if the attribute is missing from Target, and the Guid
                        // constructor throws on malformed text. The wrapped exception thrown here
                        // is also caught by the outer catch (Exception), which wraps it a second
                        // time.
                        contactlistingid = new Guid(entity.Attributes["new_contactlistingid"].ToString());
                    }
                    catch (Exception ex)
                    {
                        tracingService.Trace("getting contact process: {0}", ex.ToString());
                        throw new InvalidPluginExecutionException(
                            string.Format("Handling custom exception : {0}", ex.Message), ex);
                    }
                    // The SDK leaves null attributes out of retrieved entities, so an empty
                    // selected-contacts field makes the next line throw.
                    Entity contactlisting = service.Retrieve("new_contactlisting", contactlistingid, new ColumnSet("new_listofselectedcontacts", "new_contactlistingid"));
                    object contactlist = contactlisting.Attributes["new_listofselectedcontacts"];
                    // The ids are comma-separated. For example, "id1,id2," splits into three
                    // elements: "id1", "id2" and "".
                    var selectedContacts = contactlist.ToString().Split(',');
                    string framework = "";
                    if (selectedContacts.Length > 0)
                    {
                        var queryProducts = new QueryExpression();
                        queryProducts.Distinct = false;
                        queryProducts.EntityName = "new_briritiadata";
                        queryProducts.ColumnSet = new ColumnSet("new_product");
                        // Fetches every new_briritiadata row whose new_product is not null; the
                        // loop below takes the first match in returned order.
                        queryProducts.Criteria.Filters.Add(new FilterExpression()
                        { FilterOperator = LogicalOperator.And, Conditions = { new ConditionExpression("new_product", ConditionOperator.NotNull) } });

                        var collProducts = service.RetrieveMultiple(queryProducts).Entities;
                        if (collProducts.Count > 0)
                        {
                            foreach (var item in collProducts)
                            {
                                // The match is case-insensitive because the value is lowercased
                                // first; if no product matches, framework stays "".
                                if (Convert.ToString(item.Attributes["new_product"]).ToLower().Contains("customer-portal-"))
                                {
                                    // For example, "DynamicCRM-Customer-Portal-Angular" becomes
                                    // "angular". A product that contains "customer-portal-"
                                    // without this full prefix keeps its whole lowercased text.
                                    framework = Convert.ToString(item.Attributes["new_product"]).ToLower().Replace("dynamiccrm-customer-portal-", "").Trim();
                                    break;
                                }
                            }
                        }
                    }
                    Guid templateId = Guid.Empty;
                    var queryPortalUrl = new QueryExpression();
                    queryPortalUrl.EntityName = "new_portalurl";
                    queryPortalUrl.ColumnSet = new ColumnSet("new_name", "cp_signupbycrmorparenttemplate");
                    // The filter is empty, so all new_portalurl rows come back and only the first
                    // one is used.
                    queryPortalUrl.Criteria = new FilterExpression();
                    var collPortalURLs = service.RetrieveMultiple(queryPortalUrl).Entities;
                    string portalAddress = string.Empty;
                    if (collPortalURLs.Count > 0)
                    {
                        // new_name is the base address that the set-password link is appended to.
                        portalAddress = collPortalURLs[0].Attributes["new_name"].ToString();
                        if (collPortalURLs[0].Contains("cp_signupbycrmorparenttemplate"))
                        {
                            // The attribute's text must parse as a Guid, or a FormatException
                            // reaches the outer catch.
                            templateId = Guid.Parse(collPortalURLs[0].Attributes["cp_signupbycrmorparenttemplate"].ToString());
                        }
                    }
                    // The title lookup is a fallback used only when the portal record gave no
                    // template. If it also finds nothing, templateId stays Guid.Empty and each
                    // email is sent with the hand-built body.
                    if (templateId == Guid.Empty)
                    {
                       var queryTemplate = new QueryExpression();
                        queryTemplate.EntityName = "template";
                        queryTemplate.ColumnSet = new ColumnSet("templateid", "templatetypecode", "title");
                        queryTemplate.Criteria = new FilterExpression();
                        queryTemplate.Criteria.AddCondition("title", ConditionOperator.Equal, "Torvilia Customer Portal Sign-Up By CRM/Parent Template");
                        EntityCollection objEntityCollectionTemplates = service.RetrieveMultiple(queryTemplate);
                        if (objEntityCollectionTemplates.Entities.Count > 0)
                        {
                            templateId = Guid.Parse((objEntityCollectionTemplates[0].Attributes["templateid"].ToString()));
                        }
                    }
                    var query = new QueryExpression();
                    query.Distinct = true;
                    query.EntityName = "systemuser";
                    query.ColumnSet = new ColumnSet("fullname");
                    query.Criteria.Filters.Add(new FilterExpression()
                    { FilterOperator = LogicalOperator.And, Conditions = { new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId) } });
                    var list = service.RetrieveMultiple(query).Entities;

                    // The loop stops one short of the last split element. For "id1,id2," it visits
                    // "id1" and "id2" and skips the trailing "".
                    for (int i = 0; i < selectedContacts.Length - 1; i++)
                    {
                        string selectedContactId = selectedContacts[i];
                        string username = string.Empty;
                        string portalurl = string.Empty;
                        string cp_customerportalurl = string.Empty;
                        string cp_customerportaltoken = string.Empty;


                        Guid referenceIdFrom = context.UserId;
                        // A contact id that does not parse as a Guid throws here and ends the
                        // whole run at this contact.
                        Guid referenceIdTo = Guid.Parse(selectedContactId);
                        // Activity parties wrap the sender (the calling system user) and the
                        // recipient (this contact) as the email's from and to lists.
                        Entity[] fromEntity = new Entity[1];
                        fromEntity[0] = new Entity("activityparty");
                        fromEntity[0]["partyid"] = new EntityReference("systemuser", referenceIdFrom);

                        Entity[] toEntity = new Entity[1];
                        toEntity[0] = new Entity("activityparty");
                        toEntity[0]["partyid"] = new EntityReference("contact", referenceIdTo);

                        TokenData tokenData = new TokenData();
                        tokenData.ContactId = referenceIdTo.ToString();
                        tokenData.Framework = framework;
                        tokenData.IsSignUp = true;
                        // Each call draws a new random string, so the same contact gets a
                        // different token every time.
                        cp_customerportaltoken = generateToken(tokenData);


                        Entity contact = service.Retrieve("contact", referenceIdTo, new ColumnSet("new_ispasswordchanged", "new_forgotpasswordtoken", "new_portalurl"));
                        // Clearing new_ispasswordchanged and storing the token on the contact ties
                        // the emailed link to the token saved for this contact.
                        contact.Attributes["new_ispasswordchanged"] = false;
                        contact.Attributes["new_forgotpasswordtoken"] = cp_customerportaltoken;
                        // The link passes the token as the scp_setpwd_token query parameter on the
                        // portal address.
                        contact.Attributes["new_portalurl"] = "<a target='_blank' href='" + portalAddress + "?scp_setpwd_token=" + cp_customerportaltoken + "'>here</a>";
                        service.Update(contact);

                        // The contact is read again so that the body below uses the new_portalurl
                        // value just saved, together with the name and username.
                        Entity contactrec = service.Retrieve("contact", referenceIdTo, new ColumnSet("firstname", "lastname", "new_username", "new_portalurl"));
                        string toName = string.Empty;
                        string cp_CustomerPortalUrl = string.Empty;
                        // Without a first name, only the last name is used for the greeting.
                        if (contactrec.Attributes.Contains("firstname"))
                        {
                            toName = contactrec.Attributes["firstname"] + " " + contactrec.Attributes["lastname"];
                        }
                        else
                        {
                            toName = contactrec.Attributes["lastname"].ToString();
                        }
                        if (contactrec.Attributes.Contains("new_username"))
                        {
                            username = contactrec.Attributes["new_username"].ToString();
                        }
                        if (contactrec.Attributes.Contains("new_portalurl"))
                        {
                            cp_CustomerPortalUrl = contactrec.Attributes["new_portalurl"].ToString();
                        }
                        Entity email = new Entity("email");

                        email.LogicalName = "email";
                        email["subject"] = "Portal Credentials";
                        email["to"] = toEntity;
                        email["from"] = fromEntity;
                        email["actualdurationminutes"] = 1;
                        // When templateId is empty, the body is built here; otherwise the template
                        // supplies the content.
                        if (templateId == Guid.Empty)
                        {
                            email["description"] = "<h3> Hi" + "  " + toName + ",</h3>" + "<br/>" + "Welcome to the Customer Portal." + "<br/>" + "Here are your account details:" + "<br/>" + "Username : " + username + "<br/>" + "Set Password: Set your password by clicking on this link: " + cp_CustomerPortalUrl;
                            // The email must exist as a record before SendEmail can act on its id.
                            // IssueSend true makes the platform actually send it rather than only
                            // mark it as sent.
                            Guid emailId = service.Create(email);
                            // Use the SendEmail message to send an e-mail message.
                            SendEmailRequest sendEmailRequest = new SendEmailRequest
                            {
                                EmailId = emailId,
                                IssueSend = true,
                                TrackingToken = ""
                            };
                            service.Execute(sendEmailRequest);
                        }
                        else
                        {
                            // The email entity is not created first here. The request takes it as
                            // Target along with the template and the regarding contact, which lets
                            // the template's fields resolve against that contact.
                            SendEmailFromTemplateRequest request =
                                              new SendEmailFromTemplateRequest
                                              {
                                                  Target = email,
                                                  TemplateId = templateId,
                                                  RegardingId = referenceIdTo,
                                                  RegardingType = "contact"
                                              };

                            service.Execute(request);
                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // The fault message is saved as the name of a new account record before the
                    // wrapped exception is rethrown.
                    Entity account = new Entity("account");
                    account["name"] = ex.Message.ToString();
                    service.Create(account);
                    throw new InvalidPluginExecutionException("An error occurred in the FollupupPlugin plug-in.", ex);
                }

                catch (Exception ex)
                {
                    // The same record is written here, and the full exception is also traced
                    // before it is rethrown.
                    Entity account = new Entity("account");
                    account["name"] = ex.Message.ToString();
                    service.Create(account);
                    tracingService.Trace("sending email process: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(
                        string.Format("Handling custom exception : {0}", ex.Message), ex);
                }

            }
        }

        /// <summary>
        /// Builds a token from the contact id, the sign-up flag and a 12-character random string,
        /// serialized to JSON and then encrypted to Base64 text.
        /// </summary>
        public string generateToken(TokenData tokenData)
        {
            string randomString = getRandomString();
            UserVerification userVerification = new UserVerification { ContactId = tokenData.ContactId, RandomString = randomString, IsSignUp = tokenData.IsSignUp };
            MemoryStream apiInfo = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(UserVerification));
            ser.WriteObject(apiInfo, userVerification);
            // WriteObject leaves the stream at its end, so without rewinding, ReadToEnd would
            // return an empty string.
            apiInfo.Position = 0;
            StreamReader sr = new StreamReader(apiInfo);
            string verificationDetail = sr.ReadToEnd();
            return EncryptString(verificationDetail);
        }

        /// <summary>
        /// Encrypts with AES in CBC mode. The key is the SHA-256 hash of the key string's ASCII
        /// bytes, which gives 32 bytes and therefore AES-256. The default PKCS7 padding means a
        /// 100-byte input becomes 112 cipher bytes, or 152 Base64 characters.
        /// </summary>
        public string EncryptString(string plainText)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            string key = "YOUR_ENCRYPTION_KEY";
            var sha256 = SHA256.Create();
            var hashedKey = sha256.ComputeHash(Encoding.ASCII.GetBytes(key));
            var iv = new byte[16];
            var aes = Aes.Create();

            aes.Mode = CipherMode.CBC;
            aes.Key = hashedKey;
            aes.IV = iv;

            var memoryStream = new MemoryStream();
            var encryptor = aes.CreateEncryptor();
            var cryptoStream = new CryptoStream(
                memoryStream,
                encryptor,
                CryptoStreamMode.Write);

            // ASCII encoding turns any non-ASCII character into '?' before encryption.
            var plainBytes = Encoding.ASCII.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // FlushFinalBlock writes the last padded block, and it has to run before ToArray or
            // the ciphertext would be incomplete.
            cryptoStream.FlushFinalBlock();

            var cipherBytes = memoryStream.ToArray();

            memoryStream.Close();
            cryptoStream.Close();

            string cipherText = Convert.ToBase64String(
                cipherBytes,
                0,
                cipherBytes.Length);

            return cipherText;
        }

        /// <summary>
        /// Fills 12 characters from a 36-symbol alphabet using a cryptographic random source.
        /// </summary>
        private string getRandomString()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var result = new char[12];
            using (var rng = RandomNumberGenerator.Create())
            {
                var buffer = new byte[4];
                for (int i = 0; i < result.Length; i++)
                {
                    rng.GetBytes(buffer);
                    // Each character takes four random bytes read as a uint, reduced modulo 36.
                    // For example, 1000 % 36 = 28, which selects '2', since letters occupy indices
                    // 0–25 and digits start at 26.
                    result[i] = chars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)chars.Length)];
                }
            }
            return new string(result);
        }
    }
}
