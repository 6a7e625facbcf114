/*
 * Blocks vault operations on objects when configured error cases match them. CollectErrors
 * evaluates every error case of a class against the current event and object. It appends each
 * message produced to the class's general message and throws one exception carrying all of them,
 * which stops the operation. The static helpers validate an error case's settings and prepare its
 * condition names.
 */
using System;
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Core;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public class RaiseErrorMessage
    {
      
        /// <summary>
        /// A logger created per instance, which CheckIfError uses to report null inputs.
        /// </summary>
        private readonly ILogger logger;

        public RaiseErrorMessage()
        {
            logger = PcLog.GetLogger(typeof(RaiseErrorMessage));
        }

        /// <summary>
        /// Both checks yield warnings rather than errors, so neither rejects the configuration.
        /// </summary>
        public static IEnumerable<ValidationFinding> ValidateErrorCase(ErrorCases errorCase)
        {
       
            if(!errorCase.BlockDelete && !errorCase.BlockModification && !errorCase.BlockCheckOut && !errorCase.BlockDestroy)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, "Block Delete, Block Destroy, Block Modification & Block CheckOut", "Please set Block delete, Block destroy, Block modification or Block CheckOut value as yes to activate error case.");
            }

            if(errorCase.ErrorMessage == null || errorCase.ErrorMessage == "")
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, "Error Message", "Error message is empty. Please add message for user to explain why the action is blocked.");
            }
        }

        public static void ErrorCaseConfigurationModification(Vault vault, ErrorCases errorCase)
        {
         
            if(errorCase is null)
            {
                return;
            }

            var conditions = errorCase.Condition;
            // Hands the case's conditions to ConditionFunctionality, along with the vault's
            // property definition cache, to set their names.
            new ConditionFunctionality(PropertyDefCache.GetCache(vault)).SetConditionNames(vault, conditions);
        }

        /// <summary>
        /// Example: a general message "Not allowed" and two matching cases "Locked" and "Archived"
        /// throw "Not allowed", "Locked" and "Archived", each on its own line; if no case matches,
        /// nothing is thrown.
        /// </summary>
        public void CollectErrors(EventHandlerEnvironment env, ClassWithCalculatedProperties cl)
        {
            if (cl.ErrorCases != null)
            {
                var message = cl.GeneralErrorMessage; //This is just general error message
                bool error = false; 

                foreach (var err in cl.ErrorCases)
                {
                    var errorMessage = "";

                    errorMessage = CheckIfError(env, err);

                    // An empty string means the case did not apply, so a case whose expanded
                    // message is empty never blocks.
                    if(errorMessage != "")
                    {
                        error = true;
                        message = message + Environment.NewLine + errorMessage;
                    }
                }

                if (error)
                {
                    throw new Exception(message);
                }
            }
        }

        private string CheckIfError(EventHandlerEnvironment env, ErrorCases error)
        {
            if (env == null || error == null)
            {
                logger.Error($"CheckIfError-function got input as null.");
                return "";
            }

            //No checkout & BlockCheckOut
            if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckOut && !error.BlockCheckOut)
            {
                return "";
            }

            //No delete & DeleteBlock
           else if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeDeleteObject && !error.BlockDelete)
           {
                return "";
           }


            //No destroy & BlockDestroy
            else if ((env.EventType == MFEventHandlerType.MFEventHandlerBeforeDestroyObject
                || env.EventType == MFEventHandlerType.MFEventHandlerAfterDestroyObject)
                && !error.BlockDestroy)
            {
                return "";
            }

          
            //No edit & BlockModification
                
            else if ((env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize
                || env.EventType == MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize
                || env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChanges
                || env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckInChanges)
                && !error.BlockModification)
            {
                return "";
            }

            


            //Inputs
            if (error.BlockUsersOnly && env.CurrentUserID < 0)
            {
                return "";
            }

           

            var obj = env.ObjVerEx;
            var isError = false;
            var conditionsMatch = ConditionFunctionality.CheckConditions(out  isError, obj, error.Condition);

            if (conditionsMatch == false)
            {
                return "";
            }

            // A matching case with no message returns empty and therefore does not block.
            if (error.ErrorMessage != null)
            {
                return obj.ExpandPlaceholderText(error.ErrorMessage); //Return error in expanded form.
            }


            return "";
        }
    }
}
