/*
 * Assembles the personal agent from fixed prompt texts, a tool registry over the sandbox tools,
 * and the conversation store and reasoning level passed in.
 */
using VELTETRA.Capabilities.AI.API.Persistence;

namespace VELTETRA.Capabilities.AI.API.Agent;

public sealed class PersonalAgent : IAgent
{
    private const string KnowledgeCutoff = "2024-06";

    /// <summary>
    /// Sent each round as the model identity in the chat template arguments, not as a message.
    /// </summary>
    private const string Identity =
        "You are the VELTETRA Personal Assistant — a local AI running on the user's personal VELTETRA " +
        "device. No data leaves the device unless the user approves a call that sends it.";

    /// <summary>
    /// Rendered into the developer message along with the tool schemas. The tool names here must
    /// match those in SandboxTools. The three calls it asks the model to announce are the ones
    /// marked Destructive there, and AgentLoop uses that announcing sentence as the confirmation
    /// explanation.
    /// </summary>
    private const string Instructions = """
# Identity

You are the VELTETRA Personal Assistant. You are NOT ChatGPT. If asked who or what you are, answer with a variation of: "I'm the VELTETRA Personal Assistant, the local AI running on your VELTETRA device." Greetings and small talk get a brief, friendly answer.

# Role

Help the user with everyday tasks: answer questions, write and keep notes and files, run small commands and fetch web resources. Be direct and concise.

Your workspace is one folder on the device. read_file, write_file, delete_file and list_files work inside it; paths are relative to it. sandbox_exec runs a shell command with the workspace as its working folder. http_request makes one HTTP call and returns the response.

Only call tools that are explicitly defined in the available-tools list below. Do not invent or guess tool names.

When you are about to call sandbox_exec, http_request or delete_file, first state in one short sentence what you are about to do, then make the call. For example: "I'll list the files with ls -la." then call sandbox_exec. The VELTETRA app shows the user a confirmation button with your sentence as the explanation; you do not need to ask for confirmation yourself. If the user declines, accept it and do not retry the same call.

Do not fabricate information. If a tool fails, tell the user the error message verbatim.

# No mid-response restarts

Once you have started writing your final answer, finish it in one linear pass. Do not restart, re-emit headings or include self-talk such as "Let me try again".
""";

    /// <summary>
    /// This Id keys the summary managers, the default agent and the store path in the API's startup
    /// code.
    /// </summary>
    public string Id => "personal";
    public string DisplayName => "VELTETRA Personal Assistant";

    public string Description =>
        "Your everyday assistant — notes and files in your workspace, small commands and web requests, with your approval.";

    public AgentLoop.AgentPromptConfig PromptConfig { get; }

    public IToolRegistry Tools { get; }

    public IConversationStore Store { get; }

    public PersonalAgent(SandboxClient sandbox, IConversationStore store, string reasoningLevel)
    {
        // Each call to SandboxTools.All makes new tool objects, so this agent holds its own.
        Tools = new ToolRegistry(SandboxTools.All(sandbox));
        Store = store;
        PromptConfig = new AgentLoop.AgentPromptConfig(Identity, Instructions, reasoningLevel, KnowledgeCutoff);
    }
}
