/*
 * Holds lazily captured duplicates of native geometry for eligible ids, valid for one export
 * revision stamp. TryGet captures a duplicate on first request within the budget and reuses it
 * afterward. AdvanceOwned moves to a later revision of the same document and coordinator. Any
 * mismatched stamp disposes every capture and leaves the owner permanently invalid.
 */
namespace RhinoIfcViewer;
using System;using System.Collections.Generic;using System.Linq;
internal sealed class NativeBaselineOwner<T>:IDisposable where T:class,IDisposable{
 readonly HashSet<Guid>_eligible;readonly NativeGeometryBudget _budget;readonly Func<T,T>_duplicate;readonly Func<T,NativeGeometryCost>_measure;
 readonly Dictionary<Guid,OwnedNativeGeometry<T>>_originals=new();ExportRevisionStamp _current;bool _invalid;
 internal NativeBaselineOwner(ExportRevisionStamp stamp,IEnumerable<Guid>eligible,NativeGeometryBudget budget,Func<T,T>duplicate,Func<T,NativeGeometryCost>measure){_current=stamp;_eligible=eligible.ToHashSet();_budget=budget;_duplicate=duplicate;_measure=measure;}
 /// <summary>
 /// A budget refusal returns false and caches nothing, so a later call may try again.
 /// </summary>
 internal bool TryGet(Guid id,T source,ExportRevisionStamp stamp,out T original){original=null!;if(_invalid)return false;if(stamp!=_current){Dispose();return false;}if(!_eligible.Contains(id))return false;if(!_originals.TryGetValue(id,out var capture)){if(!_budget.TryCapture(()=>_duplicate(source),_measure(source),_measure,out capture))return false;_originals.Add(id,capture);}original=capture!.Value;return true;}
 /// <summary>
 /// The revision may stay equal or grow; a change to any other stamp field invalidates the owner.
 /// </summary>
 internal bool AdvanceOwned(ExportRevisionStamp before,ExportRevisionStamp after){if(_invalid)return false;if(before!=_current||before.DocumentSerial!=after.DocumentSerial||before.DocumentLifetime!=after.DocumentLifetime||before.CoordinatorGeneration!=after.CoordinatorGeneration||after.Revision<before.Revision){Dispose();return false;}_current=after;return true;}
 /// <summary>
 /// Every capture is disposed even if one throws, and the failure is reported once afterward.
 /// </summary>
 public void Dispose(){if(_invalid)return;_invalid=true;var values=_originals.Values.ToArray();_originals.Clear();_eligible.Clear();var failed=false;foreach(var item in values){try{item.Dispose();}catch(Exception){failed=true;}}if(failed)throw new InvalidOperationException("Native source cleanup failed.");}}
