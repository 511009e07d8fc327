namespace Ssh.Results{using Ssh.ResultTypes;public interface IOperationResult{ResultType Type{get;}string Message{get;set;}string Details{get;set;}bool Success{get;}string Code{get;}}}
