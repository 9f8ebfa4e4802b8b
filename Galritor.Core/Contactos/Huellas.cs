/*
 * Derives two forms of an email after normalizing it: a lowercase hex SHA-256 fingerprint and a
 * masked hint, which the exception shows in its message.
 */
using System.Security.Cryptography;
using System.Text;
using Galritor.Core.Correo;
namespace Galritor.Core.Contactos;public static class Huellas
{public static string De(string email)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ValidadorEmail.Normalizar(email))));
public static string Pista(string email){var n=ValidadorEmail.Normalizar(email);var i=n.IndexOf('@');if(i<=0)return"?";var l=n[..i];var d=n[i..];return(l.Length<=1?l:l[..1])+new string('*',Math.Min(6,Math.Max(1,l.Length-1)))+d;}}
public sealed class ContactoVetadoException:InvalidOperationException{public string Pista{get;}
public ContactoVetadoException(string pista,string huella):base($"Dirección vetada ({pista})."){Pista=pista;}}
