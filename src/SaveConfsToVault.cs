/*
 * Writes a configuration JSON string into the file of a vault object so the configuration is kept
 * in the vault. SaveToVault chooses the target GUID. Nothing happens unless the history settings
 * exist and are activated. With vault-specific settings, every entry whose vault GUID equals the
 * current vault's is used; otherwise the single ObjGUID is used. AddConfsToObject resolves the
 * GUID, checks the object out, replaces its file content, optionally writes the user name to the
 * Comment property and checks the object in. Each failing step is logged and ends that save
 * without throwing, and the checkout is undone once one has been made.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFilesAPI;
using System;
using System.IO;


namespace ConsultingPropertyCalculator
{
    public class SaveConfsToVault
    {
        private readonly ILogger logger;
        private readonly Vault vault;

        /// <summary>
        /// The vault is used both for the vault-GUID comparison and for every object operation of
        /// this instance.
        /// </summary>
        public SaveConfsToVault(Vault vault)
        {
            logger = PcLog.GetLogger(typeof(SaveConfsToVault));
            this.vault = vault;
        }
        public void SaveToVault(string confJSON, ConfigurationHistory confHistory, string modifiedByUserName = null)
        {
            // A null or inactive setting makes the call a no-op, so callers need no check of their
            // own.
            if (confHistory == null || !confHistory.Activated)
                return;

            if (confHistory.UseVaultSpesificSettings)
            {
                if (confHistory.ObjGUIDsbyVault != null && confHistory.ObjGUIDsbyVault.Count > 0)
                {
                    foreach (var objGUIDbyVault in confHistory.ObjGUIDsbyVault)
                    {
                        // Plain string equality is used, so a GUID that differs only in case or
                        // brace format does not match; if several entries match, each one gets a
                        // save.
                        if (objGUIDbyVault.VaultGuid == vault.GetGUID())
                        {
                            AddConfsToObject(confJSON, objGUIDbyVault.ObjGUID, modifiedByUserName);
                        }
                    }
                }
                else
                {
                    // Only an empty or missing vault-specific list is logged as invalid; a list
                    // with no matching entry saves nothing and logs nothing.
                    logger.Error($"Configurations cannot be saved to vault. Configurations are invalid.");
                    return;
                }
            }
            else
            {
                AddConfsToObject(confJSON, confHistory.ObjGUID, modifiedByUserName);
            }
        }

        private void AddConfsToObject(string confJSON, string objGUID, string modifiedByUserName = null)
        {
            try
            {
                ObjID configObj = null;
                // An unknown GUID is handled the same way whether GetObjIDByGUID throws or returns
                // null.
                try
                {
                    configObj = vault.ObjectOperations.GetObjIDByGUID(objGUID);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Configuration cannot be saved to object in vault. Given GUID does not exist.");
                    return;
                }

                if (configObj == null)
                {
                    logger.Error($"Configuration cannot be saved to object in vault. Given GUID does not exist.");
                    return;
                }

                int id = configObj.ID;
                int intType = configObj.Type;
                var objVerEx = new ObjVerEx(vault, intType, id);
                //Check out conf obj
                try
                {
                    // An object that is already checked out is never taken over; the save is
                    // skipped and logged.
                    if (!objVerEx.Info.ObjectCheckedOut)
                        objVerEx.CheckOut();
                    else
                    {
                        logger.Error($"Configuration object ({objVerEx.Title}) is already checked out. Configuration is not saved to object.");
                        return;
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Configuration object ({objVerEx.Title}) cannot be checked out.");
                    return;
                }

                //Replace txt
                try
                {
                    // StreamWriter writes UTF-8 without a byte order mark by default; the flush
                    // and the rewind to position 0 let ReplaceFileContent read the whole JSON from
                    // the start.
                    using (var stream = new MemoryStream())
                    {
                        using (var sw = new StreamWriter(stream))
                        {
                            sw.Write(confJSON);
                            sw.Flush();
                            stream.Position = 0;

                            objVerEx.ReplaceFileContent(stream);
                        }

                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Replacing txt file failed for Configuration object({objVerEx.Title}).");
                    // Undoing the checkout leaves the object at its previous version instead of
                    // checked out with a failed write.
                    objVerEx.ForceUndoCheckout();
                    return;
                }

                //Checkin conf obj
                try
                {
                    // Record the username in the Comment property if provided
                    if (!string.IsNullOrEmpty(modifiedByUserName))
                    {
                        var commentText = $"Configuration updated by: {modifiedByUserName}";
                        // The comment is set on the checked-out version, so it is stored with the
                        // new version at check-in.
                        objVerEx.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefComment, MFDataType.MFDatatypeMultiLineText, commentText);
                    }

                    objVerEx.CheckIn();
                }
                catch(Exception e)
                {
                    // A failed check-in, for example when mandatory properties are empty, also
                    // discards the checkout and the replaced content.
                    logger.Error(e, $"Configuration object ({objVerEx.Title}) cannot be checked in. Please verify that all mandatory properties are filled.");
                    objVerEx.ForceUndoCheckout();
                    return;
                }

            }
            catch(Exception e)
            {
                // Catches what the inner blocks do not, such as a failure while creating the
                // ObjVerEx or while undoing a checkout.
                logger.Error(e, $"Saving configuration to vault failed. Please check that configuration object is checked in to vault and that all mandatory properties are filled.");
            }
        }
    }




}
