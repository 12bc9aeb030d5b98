/*
 * Reads and changes the merchant's open status so that a command whose outcome was lost can be
 * resolved later. Before each send, an intent with a fresh operation key is saved to a JSON file
 * per user and merchant beside the diagnostics path. On the next Read or Set, an intent still
 * marked pending is settled by fetching its receipt. All work runs under a one-slot semaphore, and
 * every response is checked against the session that started the call; a changed account aborts
 * with OperationCanceledException. Validated statuses are kept in latest, which only moves forward
 * by event version.
 */
using System;
using System.Globalization;
using System.Net;using System.Runtime.Serialization;
using System.Threading;using System.Threading.Tasks;
using System.Windows.Forms;using System.Text.RegularExpressions;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Windows.Diagnostics;
namespace EvviRa.MerchantTerminal.Windows.Runtime{
/// <summary>
/// Pending is true from just before the command is sent until its receipt is checked or the server
/// rejects it.
/// </summary>
[DataContract]public sealed class MerchantOpeningIntent{[DataMember]public long UserId{get;set;}[DataMember]public long MerchantId{get;set;}[DataMember]public bool Pending{get;set;}[DataMember]public UpdateMerchantStatusRequest Command{get;set;}}
internal sealed partial class MerchantOpeningCoordinator{
 readonly MerchantApiClient api;readonly ISessionTokenStore tokens;readonly DiagnosticStore diagnostics;MerchantOpeningIntent pending;
 MerchantStatus latest;
 readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
 internal MerchantOpeningCoordinator(MerchantApiClient api,ISessionTokenStore tokens,DiagnosticStore diagnostics){this.api=api;this.tokens=tokens;this.diagnostics=diagnostics;}
 internal bool RecoveredOnLastRead{get;private set;}
 /// <summary>
 /// Counts only an intent for the current session's user and merchant. It reads the in-memory copy
 /// without taking the semaphore.
 /// </summary>
 internal bool HasPending{get{SessionTokens session=tokens.Load();return pending!=null&&pending.Pending&&session!=null&&pending.UserId==session.UserId&&pending.MerchantId==session.MerchantId;}}
 AtomicJsonStore<MerchantOpeningIntent> Store(SessionTokens session){return new AtomicJsonStore<MerchantOpeningIntent>(System.IO.Path.Combine(diagnostics.Path+".opening",session.UserId.ToString(CultureInfo.InvariantCulture)+"-"+session.MerchantId.ToString(CultureInfo.InvariantCulture)+".json"));}
 /// <summary>
 /// The session id must match. When the origin's session id is 0, the access and refresh tokens
 /// must match instead.
 /// </summary>
 void EnsureCurrent(SessionTokens origin){SessionTokens session=tokens.Load();if(session==null||session.UserId!=origin.UserId||session.MerchantId!=origin.MerchantId||session.SessionId!=origin.SessionId||(origin.SessionId==0&&(session.AccessToken!=origin.AccessToken||session.RefreshToken!=origin.RefreshToken)))throw new OperationCanceledException("Merchant opening account scope changed.");}
 static void Validate(MerchantStatus status,long merchant,bool capability){DateTime parsed;DateTimeOffset parsedAt;
  // BusinessDate must be yyyy-MM-dd and EventVersion must be a decimal without leading zeros ("0"
  // and "12" pass, "012" fails). The override flag and its end time must be both present or both
  // absent. With capability, CanManageOpenStatus is required, and management fields are needed
  // only when it is true. Without capability, management fields are always needed.
  if(status!=null&&status.MerchantId==merchant&&DateTime.TryParseExact(status.BusinessDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)&&status.EventVersion!=null&&Regex.IsMatch(status.EventVersion,@"^(0|[1-9][0-9]*)$")&&
   ((!capability||status.CanManageOpenStatus!=null)&&status.ManualOverrideIsOpen.HasValue==(status.ManualOverrideUntil!=null)&&((capability&&status.CanManageOpenStatus!=true)||status.HasManagementFields))){
   // Each timestamp must have a T, end in Z or a ±hh:mm offset, and parse.
   foreach(string timestamp in new[]{status.ManualOverrideUntil,status.AutoCloseAt,status.EffectiveCloseAt})if(timestamp!=null&&(!Regex.IsMatch(timestamp,@"T.*(Z|[+-][0-9]{2}:[0-9]{2})$")||!DateTimeOffset.TryParse(timestamp,CultureInfo.InvariantCulture,DateTimeStyles.None,out parsedAt)))throw new SerializationException("Merchant opening time is invalid.");return;}throw new SerializationException("Merchant opening status is incomplete.");}
 /// <summary>
 /// latest is replaced when the merchant differs, the version is higher, or the version is equal
 /// and the business date is not earlier. Otherwise the newer stored status is returned instead of
 /// an older response.
 /// </summary>
 private async Task<MerchantStatus> ReadCurrent(SessionTokens origin,CancellationToken cancellation){MerchantStatus status=await api.GetMerchantStatusAsync(origin,cancellation).ConfigureAwait(false);EnsureCurrent(origin);Validate(status,origin.MerchantId,true);if(latest==null||latest.MerchantId!=status.MerchantId||Compare(status.EventVersion,latest.EventVersion)>0||(status.EventVersion==latest.EventVersion&&string.CompareOrdinal(status.BusinessDate,latest.BusinessDate)>=0))latest=status;return latest;}
 /// <summary>
 /// Compares digit strings numerically by length and then ordinally, so "9" sorts before "10". This
 /// works because Validate forbids leading zeros.
 /// </summary>
 static int Compare(string left,string right){if(left.Length!=right.Length)return left.Length.CompareTo(right.Length);return string.CompareOrdinal(left,right);}
 /// <summary>
 /// The receipt must echo the operation key and match the command's business date and open state.
 /// </summary>
 void ValidateReceipt(string key,MerchantOpeningSaved saved,MerchantOpeningIntent original){if(key!=original.Command.OperationKey||saved==null)throw new SerializationException("Merchant opening receipt is incomplete.");Validate(saved.OpenStatus,original.MerchantId,false);if(saved.OpenStatus.BusinessDate!=original.Command.BusinessDate||saved.OpenStatus.IsOpen!=original.Command.IsOpen)throw new SerializationException("Merchant opening receipt conflicts with the original command.");}
 /// <summary>
 /// Only 4xx errors other than 408 and 429, not carrying API code 4091081, and marked as rejecting
 /// the original operation count as final. Network errors, 5xx and other failures propagate and
 /// leave the intent pending.
 /// </summary>
 static bool Rejected(Exception error){ApiException failure=error as ApiException;int status=(int)(failure==null?0:failure.StatusCode);return status>=400&&status<500&&status!=408&&status!=429&&failure.ApiCode!=4091081&&failure.OriginalOperationRejected;}
 async Task<MerchantStatus> Run(bool? next,CancellationToken cancellation){await gate.WaitAsync(cancellation).ConfigureAwait(false);try{SessionTokens origin=tokens.Load();if(origin==null)throw new OperationCanceledException("Merchant opening account scope changed.");AtomicJsonStore<MerchantOpeningIntent> store=Store(origin);
  // The intent is reloaded from disk when the one in memory belongs to another account.
  if(pending==null||pending.UserId!=origin.UserId||pending.MerchantId!=origin.MerchantId)pending=store.LoadOrCreate();RecoveredOnLastRead=false;
  // A valid receipt sets RecoveredOnLastRead, and a final rejection is swallowed; in both cases
  // the intent is cleared. Any other error propagates before Save, so the intent stays pending for
  // the next call.
  if(pending.Pending){try{MerchantOpeningReceipt receipt=await api.GetMerchantOpeningReceiptAsync(pending.Command.OperationKey,origin,cancellation).ConfigureAwait(false);EnsureCurrent(origin);ValidateReceipt(receipt.OperationKey,receipt.Saved,pending);RecoveredOnLastRead=true;}catch(Exception error)when(Rejected(error)){}pending.Pending=false;store.Save(pending);}
  // Read passes null, so it only settles the old intent and returns the status.
  MerchantStatus current=await ReadCurrent(origin,cancellation).ConfigureAwait(false);if(next==null)return current;
  // The intent is saved before sending, and its business date comes from the status just read.
  pending=new MerchantOpeningIntent{UserId=origin.UserId,MerchantId=origin.MerchantId,Pending=true,Command=new UpdateMerchantStatusRequest{IsOpen=next.Value,OperationKey=Guid.NewGuid().ToString("D"),BusinessDate=current.BusinessDate}};store.Save(pending);
  // On a final rejection the intent is cleared and the error is rethrown. On other failures it
  // stays saved as pending so that a later call can recover it.
  try{MerchantStatus saved=await api.SetMerchantOpeningCommandAsync(pending.Command,origin,cancellation).ConfigureAwait(false);EnsureCurrent(origin);ValidateReceipt(saved.OperationKey,saved.Saved,pending);}catch(Exception error)when(Rejected(error)){pending.Pending=false;store.Save(pending);throw;}
  // After success, the status is read again. The semaphore is released on every path.
  pending.Pending=false;store.Save(pending);return await ReadCurrent(origin,cancellation).ConfigureAwait(false);}finally{gate.Release();}}
 internal async Task<MerchantStatus> Read(CancellationToken cancellation){return await Run(null,cancellation).ConfigureAwait(false);}
 internal async Task<MerchantStatus> Set(bool next,CancellationToken cancellation){return await Run(next,cancellation).ConfigureAwait(false);}
}
}
