/*
 * Entry point that checks a scan request's parameter table and hands it to a new FileHelper,
 * turning failures into coded error responses. Execute reads the task id first, then calls
 * ValidateInput, then FileHelper.processFile, and returns that response as is. The isBatch flag is
 * true here and false in Append. It chooses between full-file batch scanning and incremental
 * append scanning, and ValidateInput asks for extra parameters only in append mode. Missing
 * parameters give code 101, invalid ones 102 and anything else 201, each put in front of the
 * exception message.
 */
namespace dradaria.agent.module.glfm
{
    using System;
    using System.Collections;
    using dradaria.agent.framework.exception;
    using dradaria.agent.framework.util;
    using dradaria.agent.framework;

    /// <summary>
    /// The following parameters are expected for Batch mode
    /// FILE_SPEC
    /// GENERIC_LOG_PREFIX
    /// GENERIC_LOG_CHECK_SIGNATURE_ONLY
    /// REG1 ~ REG6
    /// </summary>     
    public class Batch : NBaseModule
    {        
        /// <summary>
        /// Passed to FileHelper and checked in ValidateInput; subclasses such as Append set it in
        /// their constructor.
        /// </summary>
        protected bool isBatch = true;
        private static NBaseModule instance = new Append();
        
        public Batch()
        {
            this.moduleName = "GLFMModule.dll";
        } 

        public override DTOResponse Execute(DTORequest taskParmeter)
        {
            DTOResponse res = null;
            String timestamp = Utility.GetCurrentTimeString();
            // Stays "0" when TASK_ID is absent, so that error response still carries a task id.
            String taskId = "0";

            try
            {
                Hashtable parameters = taskParmeter.getTaskParameter();
                if (parameters.Contains(Keys.TASK_ID))
                {
                   taskId = parameters[Keys.TASK_ID].ToString();
                }
                else
                {
                    // Thrown inside the try, so it is caught below and returned as a 102 response
                    // rather than propagating.
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_008", ":", Keys.TASK_ID));
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Preparing to scan GLFM service with task id= " + taskId);
                }
                

                // Runs before FileHelper is created, so a missing prefix or file spec fails with
                // 101 before any file is opened.
                ValidateInput(parameters);

                FileHelper fileHelper = new FileHelper(isBatch);
                res = fileHelper.processFile(taskId, parameters);                
            }
            catch (MissingParameterException missingParaEx)
            {
                if (Logger.IsErrorEnabled) { Logger.Error(missingParaEx); }
                res = new DTOResponse(taskId, timestamp, "101 " + missingParaEx.Message);
            }
            catch (InvalidParameterException invalidParaEx)
            {
                if (Logger.IsErrorEnabled) { Logger.Error(invalidParaEx); }
                res = new DTOResponse(taskId, timestamp, "102 " + invalidParaEx.Message);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) { Logger.Error(ex); }
                res = new DTOResponse(taskId, timestamp, "201 " + ex.Message);                
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("GLFM service scan completed for task id= " + taskId);
            }
            return res;
        }

        protected void ValidateInput(Hashtable additionalParam)
        {
            // Execute has already confirmed that TASK_ID is present, so this only checks for an
            // empty value.
            String taskId = additionalParam[Keys.TASK_ID].ToString();
            String prefix = (String)additionalParam[Keys.GENERIC_LOG_PREFIX];
            String fileSpec = (String)additionalParam[Keys.FILE_SPEC];            
            if (String.IsNullOrEmpty(taskId))
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", ":", Keys.TASK_ID));
            }
            if (String.IsNullOrEmpty(prefix))
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", ":", Keys.GENERIC_LOG_PREFIX));
            }

            if (String.IsNullOrEmpty(fileSpec))
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", ":", Keys.FILE_SPEC));
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("The file Spec is: " + fileSpec);
            }

            if (!isBatch)
            {
                // Append mode only: LAST_LINE_PROCESSED is optional, and a non-zero value also
                // requires LOG_SIGNATURE so that line can be found again. A non-numeric value
                // makes int.Parse throw, which Execute reports as 201.
                String lastLine = (String)additionalParam[Keys.LAST_LINE_PROCESSED];

                if (String.IsNullOrEmpty(lastLine))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Failed to read LastLineProcessed value from configuration, assume is 0");
                    }
                }
                else
                {
                    int lastLineNumber = int.Parse(lastLine);

                    if (lastLineNumber != 0)
                    {
                        String signature = (String)additionalParam[Keys.LOG_SIGNATURE];
                        if (String.IsNullOrEmpty(signature))
                        {
                            throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", ":", Keys.LOG_SIGNATURE));
                        }
                    }
                }
            }
        }
    }
}
