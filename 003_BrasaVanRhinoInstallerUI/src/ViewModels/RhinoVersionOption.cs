/*
 * Backs one Rhino version row in a bound list, exposing its label, eligibility and selection
 * through property-change notifications.
 */
using System.ComponentModel;
namespace BrasaVan.Rhino.Installer.UI.ViewModels {
 internal sealed class RhinoVersionOption:INotifyPropertyChanged {
  bool _selected;
  public RhinoVersionOption(int major,string runtime){Major=major;RuntimeLabel=runtime;}
  public int Major{get;} public string DisplayName=>"Rhino "+Major;
  public string RuntimeLabel{get;} public string DetectionLabel{get;private set;}="Checking...";
  public bool IsEligible{get;private set;} public bool CanSelect{get;private set;}
  /// <summary>
  /// Changes are ignored while CanSelect is false, so an unselectable row cannot become selected
  /// from the UI.
  /// </summary>
  public bool IsSelected{get=>_selected;set{if(_selected==value||!CanSelect)return;_selected=value;Changed("IsSelected");}}
  public void Update(bool eligible,bool installed,bool selected,bool modify,string reason){
   // Update writes _selected directly, bypassing the CanSelect gate, then raises an empty name to
   // refresh every property. An installed but ineligible version is selectable only in modify mode
   // and is labelled "Installed". A version that is neither eligible nor installed shows the
   // reason text.
   IsEligible=eligible;CanSelect=eligible||(modify&&installed);DetectionLabel=eligible?"Detected":installed?"Installed":reason;_selected=selected;Changed("");}
  /// <summary>
  /// The handler is copied to a local before the null check, so an unsubscribe between the check
  /// and the call cannot cause a null invocation.
  /// </summary>
  public event PropertyChangedEventHandler PropertyChanged; void Changed(string name){var handler=PropertyChanged;if(handler!=null)handler(this,new PropertyChangedEventArgs(name));}}
}
