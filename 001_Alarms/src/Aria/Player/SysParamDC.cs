/*
 * Carries one parameter row as a text value, an optional integer value, a numeric id and a
 * description. Readers must check m_vrijednost for null before using it as a number.
 */
using System.Runtime.Serialization;

namespace Aria.Player;
/// <summary>
/// A serializable type to represent the data structure of a
/// parameter of Service or SysParam table row.
/// </summary> 
[DataContract]
public class SysParamDC
{
    [DataMember]
    public string m_tekst;

    /// <summary>
    /// Integer typed value, null if the parameter has no integer value.
    /// </summary>
    [DataMember]
    public int? m_vrijednost;
    
    [DataMember]
    public int m_id;
    
    [DataMember]
    public string m_opis;

}
