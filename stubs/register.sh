#!/usr/bin/env bash
# 替身：ERP 的安装程序。把程序读取的注册表键写进 Mono 的文件注册表（MONO_REGISTRY_PATH，缺省 /etc/mono/registry），
# 并建立安装目录下的 Admin/UFDBTMP（补丁目录）。
# 用法：stubs/register.sh 安装目录 版本，例如 stubs/register.sh /opt/u8 12.50
set -euo pipefail
dir=$(realpath -m "$1")
reg=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software

# 键（Mono 的格式：一个键一个目录，名称小写），可带缺省值
key() {
	mkdir -p "$reg/$1"
	if [ $# -gt 1 ]; then
		local v=${2//&/&amp;}
		v=${v//</&lt;}
		printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$v" > "$reg/$1/values.xml"
	fi
}

key ufida/spus/install
key selsaro/wf/v8.700/install/currentinstpath "$dir"
key selsaro/wf/v8.700/version "$2"
key ufsoft/wf/v8.700/version "$2"
mkdir -p "$dir/Admin/UFDBTMP"
