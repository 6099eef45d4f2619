/*
 * Holds ASCII art banners as static string properties and lets callers look one up by its property
 * name.
 */
using System.Reflection;

namespace VELTETRA.Utils.Console;

public class Constants
{
    /// <summary>
    /// The reflection lookup finds public static properties, such as ASCIICoreText. An unknown name
    /// short-circuits the null-conditional chain and returns null.
    /// </summary>
    public string this[string propertyName] => GetType().GetProperty(propertyName)?.GetValue(this, null)!.ToString()!;
    
    public static string ASCIISKBXText => @"                     ____  _  ________  __
                    / ___|| |/ / __ ) \/ /
                    \___ \| ' /|  _ \\  / 
                     ___) | . \| |_) /  \ 
                    |____/|_|\_\____/_/\_\
                                        ";

    public static string ASCIIBootstrapperText => @"    __                __       __                                  
   / /_  ____  ____  / /______/ /__________ _____  ____  ___  _____
  / __ \/ __ \/ __ \/ __/ ___/ __/ ___/ __ `/ __ \/ __ \/ _ \/ ___/
 / /_/ / /_/ / /_/ / /_(__  ) /_/ /  / /_/ / /_/ / /_/ /  __/ /    
/_.___/\____/\____/\__/____/\__/_/   \__,_/ .___/ .___/\___/_/     
                                         /_/   /_/                 

";

    public static string ASCIICoreText => @"  _________  ________ 
 / ___/ __ \/ ___/ _ \
/ /__/ /_/ / /  /  __/
\___/\____/_/   \___/ 
                      

";
}
