using QuaveRex.DataHelper;
using QuaveRex.Helper;
using QuaveRex.Model;
using QuaveRex.Script;
using QuaveRex.Stages;
using QuaveRex.ViewModel;
using Quartz;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace QuaveRex
{
    /// <summary>One data-transfer run: reads this site's scripts from the API and runs each script's
    /// stages in Stage order. A failing script is logged and the next one still runs.</summary>
    [DisallowConcurrentExecution]
    public class DataTransferJob : IJob
    {
        private static readonly string registeryPath = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";
        private const int JobStep = 10;

        public async Task Execute(IJobExecutionContext context)
        {
            // A requested update waits for the idle signal, so no new run starts under it.
            if(UpdateCoordinator.DrainRequested)
            {
                SWLogHelper.AddLog((ClientInfo)null, JobStep, "Service update pending - data transfer skipped", DateTime.UtcNow, 0, "The next run after the update transfers the data.");
                return;
            }

            UpdateCoordinator.MarkJobRunning();
            try
            {
                await RunAsync().ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                SWLogHelper.AddLog((ClientInfo)null, JobStep, "Data transfer run failed", DateTime.UtcNow, ex);
            }
            finally
            {
                UpdateCoordinator.MarkJobIdle();
            }
        }

        private static async Task RunAsync()
        {
            string token = RegistryHelper.ReadRegistryKey<string>("SWOTAPITOKEN", registeryPath);
            if(string.IsNullOrWhiteSpace(token))
            {
                SWLogHelper.AddFailure(null, JobStep, "SWOTAPITOKEN is not configured - no data transferred", DateTime.UtcNow, "Set SWOTAPITOKEN under HKLM\\" + registeryPath);
                return;
            }

            Result<ClientInfo> scripts = await BELNERIXDataHelper<ClientInfo>.Get("api/BELNERIX/30/?Token=" + token).ConfigureAwait(false);
            if(!scripts.IsSuccess)
            {
                SWLogHelper.AddFailure(null, JobStep, "Could not read this site's scripts - no data transferred", DateTime.UtcNow, scripts.Message);
                return;
            }

            foreach(ClientInfo client in scripts.Table)
            {
                await RunScriptAsync(client, token).ConfigureAwait(false);
            }
        }

        private static async Task RunScriptAsync(ClientInfo client, string token)
        {
            DateTime runStart = DateTime.UtcNow;
            XmlData script;
            try
            {
                using(StringReader reader = new StringReader(client.XMLScript))
                {
                    script = (XmlData)new XmlSerializer(typeof(XmlData)).Deserialize(reader);
                }
            }
            catch(Exception ex)
            {
                SWLogHelper.AddFailure(client, JobStep, "Script '" + client.Description + "' could not be read - skipped", runStart, ex.Message);
                return;
            }
            if(!ScriptNodes.TryParse(client.XMLScript, out Dictionary<string, XmlNodeDataVM> nodes))
            {
                return;
            }

            StageContext ctx = new StageContext(client, token, runStart);
            bool failed = false;
            foreach(ExportProcess item in (script.ExportProcess ?? new List<ExportProcess>()).OrderBy(p => p.Stage))
            {
                XmlNodeDataVM node = ScriptNodes.For(nodes, item.Stage);
                DateTime now = DateTime.UtcNow;
                bool succeeded;
                try
                {
                    switch((item.Type ?? string.Empty).Trim().ToUpperInvariant())
                    {
                        case "CUSTOMER":
                            succeeded = await UploadStage.RunAsync(ctx, item, node, item.Stage, now, "Customer", "Cust", "Customers", 31).ConfigureAwait(false);
                            break;
                        case "PRODUCT":
                            succeeded = await UploadStage.RunAsync(ctx, item, node, item.Stage, now, "Product", "Prod", "Products", 32).ConfigureAwait(false);
                            break;
                        case "TRANSACTION":
                            succeeded = await TransactionStage.RunAsync(ctx, item, node, item.Stage, now).ConfigureAwait(false);
                            break;
                        case "EXPORT":
                            succeeded = await ExportStage.RunAsync(ctx, item, node, item.Stage, now).ConfigureAwait(false);
                            break;
                        default:
                            SWLogHelper.AddFailure(client, item.Stage, "Unknown stage type '" + item.Type + "' - stage skipped", now, "Known types: CUSTOMER, PRODUCT, TRANSACTION, EXPORT");
                            succeeded = false;
                            break;
                    }
                }
                catch(Exception ex)
                {
                    SWLogHelper.AddLog(client, item.Stage, "Stage " + item.Stage + " (" + item.Type + ") failed", now, ex);
                    succeeded = false;
                }
                failed |= !succeeded;
            }

            string description = ctx.TransactionSummary ?? "Data transfer of '" + client.Description + "' finished";
            if(failed)
            {
                SWLogHelper.AddFailure(client, ctx.TotalJob.Step, description, runStart, ctx.TotalJob.Message);
            }
            else
            {
                SWLogHelper.AddLog(client, ctx.TotalJob.Step, description, runStart, ctx.TotalJob.RecordCount, ctx.TotalJob.Message);
            }
        }
    }
}
